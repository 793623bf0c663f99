/*
 * AutoMapper profile with three maps. Local jobs become job responses, with start and stop date
 * times renamed. Cloud job responses become import job entries, leaving status, error logs and
 * cancellation source unset. Cloud channel responses become channel entities by matching names.
 */
using AutoMapper;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.Services.Responses;

namespace dmsCloudService.Services.Mappings
{
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            CreateMap<Job, JobResponse>()
                .ForMember(d => d.StartTime, o => o.MapFrom(s => s.StartDateTime))
                .ForMember(d => d.StopTime, o => o.MapFrom(s => s.StopDateTime));

            // local tables of an imported job are named after the cloud job's standard identifier
            CreateMap<CloudJobResponse, ImportJobResponse>()
                .ForMember(d => d.Identifier, o => o.MapFrom(s => s.StandardIdentifier))
                .ForMember(d => d.Status, o => o.Ignore())
                .ForMember(d => d.ErrorLogs, o => o.Ignore())
                .ForMember(d => d.CancellationTokenSource, o => o.Ignore());

            CreateMap<CloudChannelResponse, Channel>();
        }
    }
}
