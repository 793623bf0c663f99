namespace CloudExport.Common.Models.ProcessingService
{
    /// <summary>
    /// An address that the device's SSH tunnel forwards
    /// </summary>
    public class SshEndpoint
    {
        public string Id { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = false;
        public string IP { get; set; } = string.Empty;
        public int Port { get; set; } = 0;
    }
}
