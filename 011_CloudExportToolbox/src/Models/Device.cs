/*
 * One CloudExport device: what discovery tells of it, how to reach its web API and SSH, and the
 * states that GetDeviceData reads into it.
 */
using CloudExport.Common.Models.WebServerApi.ApiClient;

namespace CloudExport.Toolbox.Models
{
    /// <summary>
    /// The discovery and status fields notify bindings through SetField. Ports and SSH credentials
    /// are plain properties that raise no change event.
    /// </summary>
    public class Device : NotifyBase
    {
        private string name = string.Empty;
        private string hardwareCode = string.Empty;
        private string licenseId = string.Empty;
        private string licenseName = string.Empty;
        private bool appConfigExists;
        private bool sshConnected;
        private bool hasInternetAccess;

        public Device(string ip)
        {
            IP = ip;
        }

        /// <summary>
        /// Fixed at construction; MainWindow compares it to refuse adding the same IP twice.
        /// </summary>
        public string IP { get; }
        public string Name { get => name; set => SetField(ref name, value); }
        public string HardwareCode { get => hardwareCode; set => SetField(ref hardwareCode, value); }
        public string LicenseId { get => licenseId; set => SetField(ref licenseId, value); }
        public string LicenseName { get => licenseName; set => SetField(ref licenseName, value); }
        public bool AppConfigExists { get => appConfigExists; set => SetField(ref appConfigExists, value); }

        /// <summary>
        /// MainWindow builds the appconfig URL from this port.
        /// </summary>
        public int WebServerPort { get; set; } = Constants.API_PORT;
        /// <summary>
        /// 22 is the standard SSH port.
        /// </summary>
        public int SshPort { get; set; } = 22;
        public string SSHUsername { get; set; } = string.Empty;
        /// <summary>
        /// Filled from MainWindow's password box and held as a plain string.
        /// </summary>
        public string SSHPassword { get; set; } = string.Empty;

        public bool SSHConnected { get => sshConnected; set => SetField(ref sshConnected, value); }
        public bool HasInternetAccess { get => hasInternetAccess; set => SetField(ref hasInternetAccess, value); }

        /// <summary>
        /// The module objects are get-only and never replaced, so bindings to them stay valid while
        /// their properties change.
        /// </summary>
        public DbModuleProperties DB { get; } = new DbModuleProperties();
        public CloudExportModuleProperties CloudExport { get; } = new CloudExportModuleProperties();
        public ModuleProperties SshTunnel { get; } = new ModuleProperties();
        public ModuleProperties DataReader { get; } = new ModuleProperties();
        public ModuleProperties ExportService { get; } = new ModuleProperties();
        public ModuleProperties WebServer { get; } = new ModuleProperties();
        public Diagnostic Diagnostic { get; } = new Diagnostic();
    }
}
