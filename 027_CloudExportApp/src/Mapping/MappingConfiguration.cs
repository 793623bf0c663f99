/*
 * Builds an IMapper by scanning the assembly holding DepedencyInjectionExtensions for Mapster
 * mapping registrations, then compiling them once before the mapper is created.
 */
using CloudExport.App.Extensions;
using Mapster;
using MapsterMapper;
using System.Reflection;

namespace CloudExport.App.Mapping
{
    public static class MappingConfiguration
    {
        public static IMapper CreateMapper()
        {
            var config = new TypeAdapterConfig();
            var assembly = typeof(DepedencyInjectionExtensions).Assembly;
            config.Scan(assembly);           
            config.Compile();
            var mapper = new Mapper(config);
            return mapper;        
        }
    }
}
