using dmsCloudService.Common.Enums;

namespace dmsCloudService.Common.Extensions
{
    public static class JobTypeExtensions
    {
        /// <summary>
        /// Local job type of a job imported from the cloud
        /// </summary>
        public static JobType GetImportType(this JobType jobType)
        {
            switch (jobType)
            {
                case JobType.CloudImportSingleFile:
                case JobType.CloudImportSync:
                    return jobType;
                default:
                    return JobType.Import;
            }
        }

        /// <summary>
        /// Jobs exported from a DMS get a one-job password while they are live
        /// </summary>
        public static bool SupportAutomaticOneJobPassword(this JobType jobType)
        {
            switch (jobType)
            {
                case JobType.Export:
                case JobType.ExportScedule:
                case JobType.ExportEvents:
                case JobType.ExportLotSize:
                case JobType.ExportLicense:
                    return true;
                default:
                    return false;
            }
        }
    }
}
