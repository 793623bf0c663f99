/*
 * Reads frames from a Linux SocketCAN interface through raw libc calls and raises each one as a
 * 13-byte record. Start launches a worker loop. On every attempt it resets the interface bitrate
 * with ip commands, brings up device IO and CAN through miviRa, opens a raw CAN socket, filters it
 * on the configured PGNs and binds it. Once bound, a reader task polls the socket and converts
 * frames, while the worker waits for the socket to disappear and then retries after the
 * reconnection delay. The descriptor _socketFd is shared by the worker, the reader and StopAsync,
 * and -1 means no socket.
 */
using CloudExport.Common.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CloudExport.DataReader.Connectors
{
    internal class OwaCanFdConnector : DataConnector
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int socket(int domain, int type, int protocol);

        [DllImport("libc", SetLastError = true)]
        private static extern int bind(int sockfd, nint addr, int addrlen);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, uint request, nint ifr);

        [DllImport("libc", SetLastError = true)]
        private static extern int read(int fd, nint buf, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, nuint nfds, int timeout);



        [DllImport("libc", SetLastError = true)]
        private static extern int setsockopt(int sockfd, int level, int optname, nint optval, uint optlen);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        /// <summary>
        /// workerCts cancels the reconnect loop held in worker, and readerTask is the frame reader
        /// that loop spawns; StopAsync awaits both.
        /// </summary>
        private CancellationTokenSource? workerCts;
        private Task? worker;
        private Task? readerTask;

        private PortConfig_OwaCanFd portSettings;

        private mivira.MiviRa miviRa;



        /// <summary>
        /// SocketCAN values used by ConnectAsync: a raw CAN socket, the raw-socket filter option,
        /// and the ioctl that turns an interface name into its index.
        /// </summary>
        private const int PF_CAN = 29;
        private const int SOCK_RAW = 3;
        private const int CAN_RAW = 1;
        private const int SOL_CAN_RAW = 101;
        private const int CAN_RAW_FILTER = 1;

        private const uint SIOCGIFINDEX = 0x8933;

        private const short POLLIN = 0x0001;

        /// <summary>
        /// The flag is set in every filter id built in ConnectAsync, and ReadData clears the three
        /// top bits so only the 29 bits under CAN_EFF_MASK remain.
        /// </summary>
        private const uint CAN_EFF_FLAG = 0x80000000;
        private const uint CAN_EFF_MASK = 0x1FFFFFFF;




        public override event DataReceivedEvent? DataReceived;
        public override event ConnectedEvent? Connected;
        public override event RawDataEvent? RawData;

        protected override string LoggerPrefix => portSettings.Interface + ": ";

        public override string ConnectionInfo => portSettings.Interface + ": ";

        public override bool IsStarted { get; protected set; }

        /// <summary>
        /// This value is derived rather than stored, which is why the setter ignores writes. It is
        /// true only while started with an open socket, so the worker loop sees a disconnect as
        /// soon as _socketFd becomes -1.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return IsStarted && _socketFd >= 0;
            }
            protected set
            {
                // do nothing
            }
        }


        /// <summary>
        /// The cast throws if port_config is not a PortConfig_OwaCanFd. miviRa is the device handle
        /// that InitializeAsync uses to bring up IO and CAN.
        /// </summary>
        public OwaCanFdConnector(PortConfig_Base port_config, mivira.MiviRa miviRa)
        {
            portSettings = (PortConfig_OwaCanFd)port_config;
            this.miviRa = miviRa;


        }

        /// <summary>
        /// Validates the interface, then cycles it down, sets the bitrate and brings it up again;
        /// BitrateKb 500 becomes bitrate 500000. Non-zero miviRa results for IO and CAN are only
        /// logged and still return true. A failing shell command throws, and the catch turns that
        /// into false.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                logger.Info(LoggerPrefix + "Initializing " + portSettings.Interface);

                if (!IsValidInterfaceName(portSettings.Interface))
                {
                    logger.Error(LoggerPrefix + portSettings.Interface + " is not a valid interface name!");

                    return false;
                }

                if (!InterfaceExists(portSettings.Interface))
                {
                    logger.Error(LoggerPrefix + portSettings.Interface + " does not exist!");

                    return false;
                }

                ExecuteShellCommand($"ip link set {portSettings.Interface} down");
                ExecuteShellCommand($"ip link set {portSettings.Interface} type can bitrate {portSettings.BitrateKb * 1000}");
                ExecuteShellCommand($"ip link set {portSettings.Interface} up");

                logger.Info(LoggerPrefix + "Initializing IO and RTU...");
                // initialize io and rtu
                var ret = await miviRa.InitializeIOAsync();

                if (ret != 0)
                {
                    logger.Info($"{LoggerPrefix}Initializing IO and RTU failed: {ret}");
                }

                logger.Info(LoggerPrefix + "Enable CAN");
                // enable can
                ret = await miviRa.EnableCANAsync(true);
                if (ret != 0)
                {
                    logger.Info($"{LoggerPrefix}Enable CAN failed: {ret}");
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + portSettings.Interface + " Initialize() error");
                return false;
            }
        }

        /// <summary>
        /// Accepts 1 to 15 letters, digits, underscores, dots or hyphens, which fits the
        /// 16-character ifr_name field; null or empty gives false.
        /// </summary>
        private static bool IsValidInterfaceName(string? interfaceName)
        {
            return !string.IsNullOrEmpty(interfaceName) && Regex.IsMatch(interfaceName, @"^[A-Za-z0-9_.\-]{1,15}$");
        }

        /// <summary>
        /// Runs ip link show through bash and treats exit code 0 as "exists". If no process is
        /// started, the comparison is null == 0, which is false.
        /// </summary>
        private bool InterfaceExists(string interfaceName)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = "-c \"ip link show " + interfaceName + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var process = Process.Start(processInfo))
            {
                process?.WaitForExit();
                return process?.ExitCode == 0;
            }
        }

        /// <summary>
        /// Runs the command through bash -c, waits for it, and throws with its standard error text
        /// on any non-zero exit code.
        /// </summary>
        private void ExecuteShellCommand(string command)
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{command}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(processInfo))
            {
                process?.WaitForExit();
                if (process?.ExitCode != 0)
                {
                    throw new Exception("Command failed: " + command+"\n"+process!.StandardError.ReadToEnd());
                }
            }
        }



        /// <summary>
        /// Casts every channel to ChannelConfig_Can and keeps the distinct PGNs. An empty list
        /// makes ConnectAsync skip setsockopt, so the socket keeps its default filter.
        /// </summary>
        private List<int> GetFilteredPGNs()
        {
            var filterPgns = portSettings.ChannelList.Select(x => ((ChannelConfig_Can)x).PGN).Distinct().ToList();

            return filterPgns;
        }


        /// <summary>
        /// Off Linux it logs and returns without setting IsStarted. The IsStarted guard keeps
        /// repeated calls from starting a second worker, and StopAsync clears it so a later Start
        /// creates a fresh worker and token source.
        /// </summary>
        public override void Start()
        {
            // only linux
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                logger.Error(LoggerPrefix + "SocketCAN only works on Linux.");
                return;
            }

            if (!IsStarted)
            {
                IsStarted = true;


                workerCts = new CancellationTokenSource();
                worker = Task.Run(() => WorkerTask(workerCts));
            }
        }

        /// <summary>
        /// CanFilter, SockAddrCan, Ifreq, CanFrame and PollFd are marshalled into the buffers
        /// passed to setsockopt, bind, ioctl, read and poll, so their field order and sizes must
        /// stay as they are.
        /// </summary>
        struct CanFilter
        {
            public uint can_id;
            public uint can_mask;
        }

        struct SockAddrCan
        {
            public ushort can_family;
            public int can_ifindex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] addr;
        }

        /// <summary>
        /// Fixed at 40 bytes so the ioctl has room for the whole request; only the name and the
        /// returned index are used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 40)]
        struct Ifreq
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string ifr_name;
            public int ifr_ifindex;
        }

        /// <summary>
        /// Its marshalled size is the frameSize the reader allocates and reads. ReadData takes the
        /// id from the first four bytes, the length from the fifth and the payload from the last
        /// eight bytes read.
        /// </summary>
        struct CanFrame
        {
            public uint can_id;
            public byte can_dlc;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[]? data;
        }

        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        /// <summary>
        /// Each pass connects, starts a reader, and then checks once a second until cancelled or
        /// until IsConnected drops. It waits the reconnection delay before the next pass, including
        /// after a failed connect.
        /// </summary>
        private async Task WorkerTask(CancellationTokenSource workerCts)
        {
            while (!workerCts.IsCancellationRequested)
            {
                if (await ConnectAsync())
                {
                    StartReaderThread();

                    while (!workerCts.IsCancellationRequested && IsConnected)
                    {
                        await Helper.Delay(TimeSpan.FromSeconds(1), workerCts.Token);
                    }
                }

                await Helper.Delay(GetReconnectionDelay(), workerCts.Token);
            }

            Debug.WriteLine("WorkerTask exited");
        }

        /// <summary>
        /// Runs the blocking read loop on the thread pool, reusing one unmanaged buffer for every
        /// frame and freeing it when the loop ends. The loop ends once _socketFd is -1, which
        /// StopAsync sets, or ReadData sets after a read error; that reset is also how the worker
        /// notices the disconnect.
        /// </summary>
        private void StartReaderThread()
        {
            readerTask = Task.Run(() =>
            {


                var frameSize = Marshal.SizeOf<CanFrame>();
                var buffer = Marshal.AllocHGlobal(frameSize);
                try
                {

                    while (_socketFd >= 0)
                    {
                        if (ReadData(buffer, frameSize, out byte[] data))
                        {
                            // For each accepted frame, RawData gets the hex text first and
                            // DataReceived then gets the 13-byte record.
                            string encodedData = GetRawDataAsHexString(data);
                            RawData?.Invoke(this, encodedData);
                            DataReceived?.Invoke(this, data);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            });
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits in angle brackets and ends with a newline.
        /// For example, {0x0A, 0xFF} gives "&lt;0A&gt;&lt;FF&gt;" plus Environment.NewLine, and an
        /// empty array gives only the newline.
        /// </summary>
        public static string GetRawDataAsHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                var item = data[i];
                string hex = item.ToString("X2");
                sb.Append($"<{hex}>");
            }
            sb.Append(Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// ReadData and StopAsync change this with Interlocked operations, so only one of them
        /// closes a given descriptor.
        /// </summary>
        private int _socketFd = -1;

        /// <summary>
        /// Reinitialises the interface and rebuilds the socket on every attempt. The ioctl fills
        /// ifr_ifindex from the name, and that value is read back into the bind address. The filter
        /// is installed before bind, so frames that arrive after binding are already filtered.
        /// Every failure path frees the buffers allocated so far, closes the socket and resets
        /// _socketFd to -1. Connected is raised only after a successful bind.
        /// </summary>
        private async Task<bool> ConnectAsync()
        {
            try
            {
                if (!await InitializeAsync())
                {
                    return false;
                }

                logger.Info(LoggerPrefix + "Connecting");
                Debug.WriteLine(LoggerPrefix + "Connecting");


                _socketFd = socket(PF_CAN, SOCK_RAW, CAN_RAW);
                if (_socketFd >= 0)
                {
                    // interface index
                    var ifreq = new Ifreq { ifr_name = portSettings.Interface };
                    var ifreqPtr = Marshal.AllocHGlobal(Marshal.SizeOf(ifreq));
                    Marshal.StructureToPtr(ifreq, ifreqPtr, false);

                    if (ioctl(_socketFd, SIOCGIFINDEX, ifreqPtr) < 0)
                    {
                        Marshal.FreeHGlobal(ifreqPtr);
                        close(_socketFd);
                        _socketFd = -1;
                        logger.Error(LoggerPrefix + "ioctl failed");
                        return false;
                    }

                    // Bind the socket to the CAN interface
                    ifreq = (Ifreq)Marshal.PtrToStructure(ifreqPtr, typeof(Ifreq))!;
                    var addr = new SockAddrCan
                    {
                        can_family = PF_CAN,
                        can_ifindex = ifreq.ifr_ifindex,
                        addr = new byte[8]
                    };

                    var addrPtr = Marshal.AllocHGlobal(Marshal.SizeOf(addr));
                    Marshal.StructureToPtr(addr, addrPtr, false);

                    // set can filter

                    var filterPgns = GetFilteredPGNs();

                    if (filterPgns.Any())
                    {
                        // Each filter places the PGN from bit 8 upward and sets the extended flag,
                        // so PGN 0xFEF1 gives can_id 0x80FEF100. SocketCAN accepts a frame when
                        // its id matches this id on every bit that is set in can_mask.
                        var filters = filterPgns.Select(pgn => new CanFilter { can_id = (uint)((pgn << 8) | CAN_EFF_FLAG), can_mask = 0x83FFFF00 }).ToArray();

                        // setsockopt receives the filters as one contiguous array, and size is its
                        // total byte length.
                        var size = Marshal.SizeOf<CanFilter>() * filters.Length;
                        var filterPtr = Marshal.AllocHGlobal(size);

                        for (int i = 0; i < filters.Length; i++)
                        {
                            Marshal.StructureToPtr(filters[i], filterPtr + i * Marshal.SizeOf<CanFilter>(), false);
                        }

                        if (setsockopt(_socketFd, SOL_CAN_RAW, CAN_RAW_FILTER, filterPtr, (uint)size) < 0)
                        {
                            Marshal.FreeHGlobal(filterPtr);
                            Marshal.FreeHGlobal(addrPtr);
                            Marshal.FreeHGlobal(ifreqPtr);
                            close(_socketFd);
                            _socketFd = -1;
                            logger.Error(LoggerPrefix + "setsockopt failed");
                            return false;
                        }
                        Marshal.FreeHGlobal(filterPtr);
                    }

                    if (bind(_socketFd, addrPtr, Marshal.SizeOf(addr))<0)
                    {
                        Marshal.FreeHGlobal(addrPtr);
                        Marshal.FreeHGlobal(ifreqPtr);
                        close(_socketFd);
                        _socketFd = -1;
                        logger.Error(LoggerPrefix + "bind failed");
                        return false;
                    }

                    Marshal.FreeHGlobal(addrPtr);
                    Marshal.FreeHGlobal(ifreqPtr);

                    Connected?.Invoke(this);
                    logger.Info(LoggerPrefix + "Connected");
                    Debug.WriteLine(LoggerPrefix + "Connected");
                    return true;
                }
                else
                {
                    Debug.WriteLine(LoggerPrefix + "Cannot connect");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LoggerPrefix + "Connect error");
                Debug.WriteLine(LoggerPrefix + "Connect error " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Waits up to 1000 ms for data, so the reader loop rechecks _socketFd at least once a
        /// second. It works on a local copy of the descriptor; after a read error, the
        /// compare-exchange closes it only if nobody has reset _socketFd yet. A timeout, an error,
        /// or a read shorter than 13 bytes returns false with data null.
        /// </summary>
        private bool ReadData(nint buffer, int frameSize, out byte[] data)
        {
            try
            {
                var fd = _socketFd;
                var pollFd = new PollFd { fd = fd, events = POLLIN };
                if (poll(ref pollFd, 1, 1000) <= 0)
                {
                    data = null!;
                    return false;
                }

                var bytesRead = read(fd, buffer, frameSize);

                if (bytesRead < 0)
                {
                    if (fd >= 0 && Interlocked.CompareExchange(ref _socketFd, -1, fd) == fd)
                        close(fd);
                    data = null!;
                    return false;
                }

                // Builds the record: bytes 0 to 3 are the first four bytes read in reverse order,
                // byte 4 is the length byte, and bytes 5 to 12 are the last eight bytes read.
                if (bytesRead>=13)
                {
                    var rawFrame = new byte[bytesRead];
                    Marshal.Copy(buffer, rawFrame, 0, bytesRead);
                    data = new byte[13];

                    for (int i = 0; i < 4; i++)
                    {
                        data[i] = rawFrame[3 - i];
                    }

                    // Keeps the low five bits of the top id byte, dropping the three flag bits. Id
                    // bytes 0x98 0xFE 0xF1 0x00 in record order become 0x18 0xFE 0xF1 0x00.
                    data[0] = (byte)(data[0] & 0x1f);
                    data[4] = rawFrame[4];

                    for (int i = 0; i < 8; i++)
                    {
                        data[5 + i] = rawFrame[rawFrame.Length - 8 + i];
                    }


                    return true;
                }

                data = null!;
                return false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(LoggerPrefix + "ReadDataAsync error " + ex.Message);
                data = null!;
                return false;
            }
        }

        /// <summary>
        /// Returns before the stop has finished; StopAsync is the form that can be awaited.
        /// </summary>
        public override void Stop()
        {
            Task.Run(async () => await StopAsync());
        }

        /// <summary>
        /// The worker is cancelled and awaited first so it cannot open a new socket. Next,
        /// _socketFd is swapped to -1 so the reader ends within one poll timeout. The descriptor is
        /// closed only after the reader has finished, so the reader never uses a closed descriptor.
        /// If ReadData already reset it, fd is -1 and nothing is closed.
        /// </summary>
        public async Task StopAsync()
        {
            workerCts?.Cancel();

            if (worker != null)
                await worker;

            var fd = Interlocked.Exchange(ref _socketFd, -1);

            if (readerTask != null)
                await readerTask;

            if (!(fd<0))
            {
                close(fd);
            }

            IsStarted = false;
        }






        public override void Restart()
        {
            Task.Run(async () => await RestartAsync());
        }

        /// <summary>
        /// Stops fully before starting, so IsStarted is false and Start creates a new worker.
        /// </summary>
        public async Task RestartAsync()
        {
            await StopAsync();
            Start();
        }

        public override void Send(byte[] data)
        {
            throw new NotImplementedException();
        }
    }
}
