namespace dmsCloudService.Common.Enums
{
    /// <summary>
    /// Kind of a job; stored as int in [dbo].[JobList].[JobType]
    /// </summary>
    public enum JobType
    {
        Export = 0,
        ExportScedule = 1,
        ExportEvents = 2,
        ExportLotSize = 3,
        ExportLicense = 4,
        Web = 5,
        Import = 6,
        CloudImportSingleFile = 7,
        CloudImportSync = 8
    }
}
