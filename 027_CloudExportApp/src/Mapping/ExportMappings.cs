/*
 * Mapster maps from local DB entities to cloud create requests. Local ids become DmsId, the job's
 * JobId becomes the cloud Identifier, and the RSP column becomes RequiresSpecialPrivileges. Other
 * members map by matching names.
 */
using CloudExport.Common.ApiClients;
using CloudExport.DBLayer.Entities;
using Mapster;

namespace CloudExport.App.Mapping
{
    /// <summary>
    /// Maps of the local DB's rows to the DMS cloud's requests
    /// </summary>
    public class ExportMappings : IRegister
    {
        public void Register(TypeAdapterConfig config)
        {
            config.NewConfig<Job, CreateJobRequest>()
                .Map(dest => dest.Identifier, src => src.JobId);
            config.NewConfig<Unit, CreateUnitRequest>()
                .Map(dest => dest.DmsId, src => src.Id);
            config.NewConfig<Channel, CreateChannelRequest>()
                .Map(dest => dest.DmsId, src => src.Id)
                .Map(dest => dest.RequiresSpecialPrivileges, src => src.RSP);
            config.NewConfig<ChannelData, CreateChannelDataRequest>();
            config.NewConfig<GPSData, CreateGpsDataRequest>();
            config.NewConfig<JobProperty, CloudJobPropertyRequest>()
                .Map(dest => dest.DmsId, src => src.Id)
                .Map(dest => dest.Internal, src => src.Internal != 0)
                .Map(dest => dest.IsDeleted, src => src.IsDeleted != 0);
        }
    }
}
