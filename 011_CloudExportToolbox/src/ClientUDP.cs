/*
 * Discovers devices by UDP broadcast and keeps the shared device list up to date from their
 * replies. ListenAsync binds a socket to port 7004 and loops forever, handing each datagram to
 * Parse. For a discover response, Parse builds a Device that AddToList merges into
 * ProgramData.Devices on the synchronization context captured when the instance was created.
 * SendDiscoverRequest uses that same socket to send a request to port 7003 on every IPv4 broadcast
 * address of each active interface, so ListenAsync must already be running before it is called.
 */
using NLog;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CloudExport.Toolbox.Models;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using CloudExport.Common.Models.UDP;
using CloudExport.Common.Enums;

namespace CloudExport.Toolbox
{
    public class ClientUDP
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private ProgramData programData;
        private UdpClient? udpClient;
        /// <summary>
        /// Taken from the thread that creates the instance; AddToList posts every list change to
        /// it, so this class changes the device list only on that thread.
        /// </summary>
        private System.Threading.SynchronizationContext? syncContext = System.Threading.SynchronizationContext.Current;
        private readonly int port = 7004;
        /// <summary>
        /// Matches property names case-insensitively and reads enums from their names rather than
        /// numbers.
        /// </summary>
        private JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public ClientUDP(ProgramData programData)
        {
            this.programData = programData;
        }

        public async Task ListenAsync()
        {
            try
            {
                // The socket is bound here and disposed when the loop ends; SendDiscoverRequest
                // sends from it, so a device answering to the request's source endpoint replies to
                // this port.
                using (udpClient = new UdpClient(port))
                {
                    udpClient.EnableBroadcast = true;

                    // Any exception from receiving leaves the loop and closes the socket for good;
                    // faults in a single message are caught in Parse and do not stop listening.
                    while (true)
                    {
                        UdpReceiveResult response = await udpClient.ReceiveAsync();
                        if (response.Buffer == null || response.Buffer.Length == 0)
                            continue;

                        var jsonMessage = Encoding.UTF8.GetString(response.Buffer);
                        Parse(jsonMessage, response.RemoteEndPoint);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Client UDP. ListenAsync error");
            }
        }

        private void Parse(string jsonMessage, IPEndPoint clientEndPoint)
        {
            try
            {
                // The message is read once as the base type only to learn its type, then again as
                // the concrete type; every type other than DiscoverResponse is ignored.
                BaseMessage? baseMessage = JsonSerializer.Deserialize<BaseMessage>(jsonMessage, jsonOptions);
                if (baseMessage == null)
                    return;

                switch(baseMessage.MessageType)
                {
                    case MessageTypes.DiscoverResponse:
                        DiscoverResponse? discoverResponse = JsonSerializer.Deserialize<DiscoverResponse>(jsonMessage, jsonOptions);
                        if (discoverResponse == null)
                            return;
                        // The device is keyed by the sender's address, not by anything in the
                        // reply.
                        AddToList(new Device(clientEndPoint.Address.ToString())
                        {
                            Name = discoverResponse.DeviceName,
                            HardwareCode = discoverResponse.HardwareCode,
                            LicenseId = discoverResponse.LicenseId,
                            LicenseName = discoverResponse.LicenseName,
                            AppConfigExists = discoverResponse.AppConfigExists,
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Client UDP. Parse error");
                return;
            }
        }

        private void AddToList(Device device)
        {
            try
            {
                // The duplicate checks and the add run together in one posted callback, so replies
                // handled one after another cannot both pass the IP check.
                syncContext.Post(state =>
                {
                    // A reply from an IP already in the list is dropped.
                    if (!programData.Devices.Any(x => x.IP == device.IP))
                    {
                        if (string.IsNullOrEmpty(device.HardwareCode))
                        {
                            programData.Devices.Add(device);
                        }
                        else
                        {
                            var foundIndex = programData.Devices.ToList().FindIndex(x => x.HardwareCode == device.HardwareCode);
                            if (foundIndex == -1)
                                programData.Devices.Add(device);
                            else
                            {
                                if (device.IP == "127.0.0.1")
                                    programData.Devices[foundIndex] = device;
                            }
                        }
                    }
                }, null);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Kept apart so that AddToList itself refers to no WPF type and runs without WPF loaded
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowError(string message)
        {
            System.Windows.MessageBox.Show(message);
        }

        public async Task SendDiscoverRequest()
        {
            RequestMessage message = new(MessageTypes.DiscoverRequest);
            // The same bytes are sent to every broadcast address.
            byte[] bytesToSend = Encoding.ASCII.GetBytes(JsonSerializer.Serialize(message));
            foreach (var currentAddress in GetBroadcastAddresses())
            {
                // Requests go to port 7003 while replies are received on 7004.
                await udpClient.SendAsync(bytesToSend, bytesToSend.Length, new IPEndPoint(currentAddress, 7003));
            }
        }

        private IEnumerable<IPAddress> GetBroadcastAddresses()
        {
            List<IPAddress> broadcastAddresses = new();

            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up are skipped.
                if (netInterface.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                IPInterfaceProperties ipProps = netInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in ipProps.UnicastAddresses)
                {
                    // Only IPv4 entries carry a mask to derive a broadcast address from; IPv6
                    // addresses are skipped.
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        byte[] ipBytes = unicastIPAddressInformation.Address.GetAddressBytes();
                        byte[] maskBytes = unicastIPAddressInformation.IPv4Mask.GetAddressBytes();

                        byte[] broadcastBytes = new byte[ipBytes.Length];
                        for (int i = 0; i < broadcastBytes.Length; i++)
                        {
                            broadcastBytes[i] = (byte)(ipBytes[i] | (maskBytes[i] ^ 255));
                        }

                        broadcastAddresses.Add(new IPAddress(broadcastBytes));
                    }
                }
            }

            // The list is not deduplicated, so two addresses on one subnet yield the same
            // broadcast address twice and the request is sent twice.
            return broadcastAddresses;
        }
    }
}
