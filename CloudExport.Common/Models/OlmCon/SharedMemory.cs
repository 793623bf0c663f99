namespace CloudExport.Common.Models.OlmCon
{
    /// <summary>
    /// Memory shared by the web app's services (registered by the app; nothing reads it yet)
    /// </summary>
    public class SharedMemory
    {
    }
}
