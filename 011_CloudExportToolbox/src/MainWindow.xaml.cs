/*
 * The toolbox's main window: the list of devices found by UDP discovery or added by IP, and for
 * the selected device its web API and SSH readings (GetDeviceData), its logs, job list and DB logs.
 * It opens the Configurator for a config file on disk or for the device's own AppConfig (download,
 * edit, upload), and the DataPortTester.
 */
using CloudExport.Common;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.Toolbox.Models;
using CloudExport.Toolbox.Views;
using NLog;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace CloudExport.Toolbox
{
    public partial class MainWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ProgramData programData = new ProgramData();
        private readonly ClientUDP clientUDP;
        /// <summary>
        /// One reader per device, made by GetReader on first need and shared by Start, Stop and the
        /// reads. The key is the Device reference, since Device does not override Equals.
        /// </summary>
        private readonly Dictionary<Device, GetDeviceData> readers = new Dictionary<Device, GetDeviceData>();

        public MainWindow()
        {
            InitializeComponent();
            // Created on the UI thread, so ClientUDP changes the device list on it
            clientUDP = new ClientUDP(programData);
            // The grid binds the ObservableCollection itself, so devices added later by ClientUDP
            // or BtnAddIp_Click appear without a refresh.
            DgDevices.ItemsSource = programData.Devices;
        }

        /// <summary>
        /// Null when nothing is selected or the selected row is not a Device.
        /// </summary>
        private Device? SelectedDevice => DgDevices.SelectedItem as Device;

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The listener is started before the discover request and is not awaited yet, so
            // answers that come right after the request are not missed; the 200 ms pause gives it
            // time to start.
            var listening = clientUDP.ListenAsync();
            await Task.Delay(200);
            await Discover();
            await listening;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only devices that were read during this session have a reader to stop.
            foreach (var reader in readers.Values)
                reader.StopReading();
        }

        /// <summary>
        /// Errors are logged and shown rather than thrown, so neither caller ends with an
        /// exception.
        /// </summary>
        private async Task Discover()
        {
            try
            {
                await clientUDP.SendDiscoverRequest();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Discover error");
                MessageBox.Show($"Discover error. {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnDiscover_Click(object sender, RoutedEventArgs e)
        {
            await Discover();
        }

        private GetDeviceData GetReader(Device device)
        {
            if (!readers.TryGetValue(device, out var reader))
            {
                reader = new GetDeviceData(ref device);
                readers[device] = reader;
            }
            return reader;
        }

        /// <summary>
        /// Asks for an IP and skips empty or already listed addresses. A device is added to the
        /// list only if it answers the info request, and then with that info.
        /// </summary>
        private async void BtnAddIp_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddIpManually() { Owner = this };
            if (!win.ShowWindow(out string ip) || string.IsNullOrWhiteSpace(ip))
                return;
            ip = ip.Trim();
            // Compares the trimmed text exactly, so the same address written another way counts as
            // new.
            if (programData.Devices.Any(x => x.IP == ip))
                return;

            var device = new Device(ip);
            var info = await GetReader(device).ReadDeviceInfo();
            if (info is null)
            {
                // Drops the probe's reader, so readers holds no device that is absent from the
                // list.
                readers.Remove(device);
                MessageBox.Show($"No device answers at {ip}.", "Add IP", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            device.Name = info.DeviceName;
            device.HardwareCode = info.HardwareCode;
            device.LicenseId = info.LicenseId;
            device.LicenseName = info.LicenseName;
            device.AppConfigExists = info.AppConfigExists;
            programData.Devices.Add(device);
        }

        /// <summary>
        /// The detail grid binds to the selected device. The password box is filled by hand because
        /// PasswordBox.Password is not a dependency property and cannot be bound.
        /// </summary>
        private void DgDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GridDevice.DataContext = SelectedDevice;
            GridDevice.IsEnabled = SelectedDevice is not null;
            PbSshPassword.Password = SelectedDevice?.SSHPassword ?? "";
        }

        private void PbSshPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Writes each change back to the selected device as it is typed.
            if (SelectedDevice is not null)
                SelectedDevice.SSHPassword = PbSshPassword.Password;
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is null)
                return;
            var reader = GetReader(SelectedDevice);
            // Disabled before the await, so a second click during the await cannot start the same
            // reader again; only Stop enables it again.
            BtnStart.IsEnabled = false;
            await reader.StartReading();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is not null && readers.TryGetValue(SelectedDevice, out var reader))
                reader.StopReading();
            // Re-enabled even when the selection has no reader.
            BtnStart.IsEnabled = true;
        }

        private void BtnSshConnect_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is null)
                return;
            try
            {
                GetReader(SelectedDevice).SSHClientConnect();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SSH connect error");
                // The details go to the log; the user sees only a short message.
                MessageBox.Show("Cannot connect.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnJobList_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is not null)
                DgJobs.ItemsSource = await GetReader(SelectedDevice).ReadJobListAsync();
        }

        private async void BtnDbLogs_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is not null)
                DgDbLogs.ItemsSource = await GetReader(SelectedDevice).ReadDbLogsAsync(100);
        }

        private void BtnConfigurator_Click(object sender, RoutedEventArgs e)
        {
            // Configurator is opened through ShowWindow, while DataPortTester below uses the
            // non-modal Show and can stay open beside this window.
            new Configurator() { Owner = this }.ShowWindow();
        }

        private void BtnDataPortTester_Click(object sender, RoutedEventArgs e)
        {
            new DataPortTester() { Owner = this }.Show();
        }

        /// <summary>
        /// Downloads the device's AppConfig (a new one if it has none), opens it in the
        /// Configurator in upload mode and posts the saved file back to the device
        /// </summary>
        private async void BtnUploadConfig_Click(object sender, RoutedEventArgs e)
        {
            // Captured once, so a selection change during the awaits does not switch to another
            // device.
            var device = SelectedDevice;
            if (device is null)
                return;
            string baseUrl = $"http://{device.IP}:{device.WebServerPort}/api/appconfig";
            // Colons are not allowed in Windows file names. Each IP gets its own temp file, which
            // is overwritten on every upload.
            string tempFile = Path.Combine(Path.GetTempPath(), $"AppConfig_{device.IP.Replace(':', '_')}.json");
            try
            {
                using var client = HttpClientFactoryWithAuth.Create();
                string json = "";
                // Without an AppConfig on the device, or after a failed GET, json stays empty.
                if (device.AppConfigExists)
                {
                    using var response = await client.GetAsync(baseUrl);
                    if (response.IsSuccessStatusCode)
                        json = await response.Content.ReadAsStringAsync();
                }
                // Text that does not convert to an AppConfig (empty, a failed download or
                // unreadable) is replaced by a new AppConfig before the Configurator opens.
                if (Configs.ConvertStringToAppConfig(json) is null)
                    json = Configs.ConvertAppConfigToString(new AppConfig());
                File.WriteAllText(tempFile, json);

                // If the Configurator is left without confirming, nothing is uploaded.
                if (!new Configurator(tempFile) { Owner = this }.ShowWindow(true))
                    return;

                using var content = new MultipartFormDataContent();
                // The file is sent as the multipart field "appconfig" named AppConfig.json,
                // whatever the temp file is called.
                content.Add(new ByteArrayContent(File.ReadAllBytes(tempFile)), "appconfig", "AppConfig.json");
                using var upload = await client.PostAsync(baseUrl, content);
                if (upload.IsSuccessStatusCode)
                {
                    // With the flag set, the next upload downloads the device's config first.
                    device.AppConfigExists = true;
                    MessageBox.Show("AppConfig uploaded.", "Upload", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MessageBox.Show($"Upload failed: {(int)upload.StatusCode} {await upload.Content.ReadAsStringAsync()}", "Upload", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Upload config error");
                MessageBox.Show($"Upload config error. {ex.Message}", "Upload", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
