namespace dmsCloudService.Services.Enums
{
    public enum ExportStatus
    {
        Started,
        Paused,
        Completed,
        Failed,
        Canceled,
        Cleared
    }

    public enum ImportStatus
    {
        None,
        Started,
        Completed,
        Canceled
    }

    public enum ErrorResponseType
    {
        Warning,
        Error
    }

    /// <summary>
    /// Kind of export settings; Cloud is the default one of the ExportMonitor
    /// </summary>
    public enum SettingType
    {
        Cloud = 0
    }

    public enum Language
    {
        English
    }
}
