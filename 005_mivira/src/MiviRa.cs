/*
 * Wraps the device's native IO, RTU and GPS libraries through P/Invoke and reports results as the
 * native integer codes or as a few fixed codes of its own. InitializeIO first checks that the
 * library files exist under libPath, then starts the RTU module and then the IO module, and
 * records success in a flag. InitializeGPS follows the same pattern for the GPS library. The read
 * methods retry according to ReadRetries, and the initialization, output, interrupt and CAN
 * methods hold _lock. Each synchronous method has an Async twin that runs it on the thread pool.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace mivira;

/// <summary>
/// MiviRa: wrapper around the device HAL C libraries (IO, RTU and GPS modules).
/// - Async methods run the synchronous call on the thread pool.
/// - Initialization, output and configuration calls are serialized via an internal lock.
/// </summary>
public class MiviRa
{
    /// <summary>
    /// Used only for the File.Exists checks. The DllImport attributes use the bare file names, so
    /// the runtime loader resolves those through its own search rules.
    /// </summary>
    private const string? libPath = "/lib";
    private const string IOsLib = "libIOs_Module.so";
    private const string RTULib = "libRTU_Module.so";
    private const string GPS2Lib = "libGPS2_Module.so";

    /// <summary>
    /// Taken by initialization, output, interrupt and CAN calls. Reads and GPS polling run without
    /// it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set only after all four RTU and IO calls return 0. A failure leaves it false, so the next
    /// call starts again from the RTU step.
    /// </summary>
    private bool _ioInitialized = false;
    private bool _gpsInitialized = false;
    /// <summary>
    /// Holds the last CAN state that the native call accepted. It starts false, so a first
    /// EnableCAN(false) makes no native call.
    /// </summary>
    private bool _canEnabled = false;

    /// <summary>
    /// Retry budget for reads; reads return -2 on error after retries.
    /// </summary>
    public int ReadRetries { get; set; } = 1;

    // ------------------------------
    // Native imports
    // ------------------------------
    [DllImport(IOsLib)]
    private static extern int IO_Initialize();

    [DllImport(IOsLib)]
    private static extern int IO_Start();

    [DllImport(IOsLib)]
    private static extern int ANAGIO_GetAnalogIn(int input, out int value);

    [DllImport(IOsLib)]
    private static extern int DIGIO_Get_DIN(byte input, out byte value);

    [DllImport(IOsLib)]
    private static extern int DIGIO_GetNumberOfInterrupts(byte input, out ulong count);

    [DllImport(IOsLib)]
    private static extern int DIGIO_Set_DOUT(byte output, byte value);

    [DllImport(IOsLib)]
    private static extern int DIGIO_ConfigureInterruptService(byte input, int edge, nint handler, int flags);

    [DllImport(IOsLib)]
    private static extern int DIGIO_RemoveInterruptService(byte input);

    [DllImport(IOsLib)]
    private static extern int DIGIO_Enable_Can(byte enable);

    [DllImport(RTULib)]
    private static extern int RTUControl_Initialize(nint config);

    [DllImport(RTULib)]
    private static extern int RTUControl_Start();

    [DllImport(GPS2Lib)]
    private static extern int GPS_Initialize(ref TGPS_MODULE_CONFIGURATION config);

    [DllImport(GPS2Lib)]
    private static extern int GPS_Start();

    [DllImport(GPS2Lib)]
    private static extern int GPS_IsActive(out int active);

    [DllImport(GPS2Lib)]
    private static extern int GPS_SetFixConfig(short flags, int maxHAcc);

    [DllImport(GPS2Lib)]
    private static extern int GPS_SetMeasurementRate(int hz);

    [DllImport(GPS2Lib)]
    private static extern int GPS_GetAllPositionData(ref tPOSITION_DATA pos);

    [DllImport(GPS2Lib)]
    private static extern int GPS_GetPosition_Polling(ref TGPS_POS pos);

    [DllImport(GPS2Lib)]
    private static extern int GPS_GetDOP_FixMode(ref tGNSS_DOP_SV dop);

    // Flags
    private const short FLAG_G2 = 0x0004;
    private const short FLAG_G3 = 0x0008;
    private const short FLAG_D2 = 0x0010;
    /// <summary>
    /// InitializeGPS ORs all four flags: 0x0004|0x0008|0x0010|0x0020 = 0x003C.
    /// </summary>
    private const short FLAG_D3 = 0x0020;

    // ------------------------------
    // Structs
    // ------------------------------
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct TGPS_COORD
    {
        /// <summary>
        /// With explicit offsets, Degrees sits at 0, Minutes at 2, Seconds at 8 and Dir at 16,
        /// inside a fixed 24-byte struct.
        /// </summary>
        [FieldOffset(0)] public ushort Degrees;
        [FieldOffset(2)] public byte Minutes;
        // 5bytes padding here for allignment with Seconds double
        [FieldOffset(8)] public double Seconds;
        [FieldOffset(16)] public byte Dir;
        // 7 bytes padding at end
    }

    /// <summary>
    /// Pack = 1 places the fields back to back with no alignment padding. The two strings are
    /// marshaled as fixed-length inline character buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TGPS_MODULE_CONFIGURATION
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)] public string DeviceReceiverName;
        public uint ParamBaud;
        public int ParamParity;
        public byte ParamLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)] public string ProtocolName;
        public byte GPSPort;
    }

    public struct TGPS_POS
    {
        public TGPS_COORD Latitude;
        public TGPS_COORD Longitude;
        /// <summary>
        /// With default sequential layout and the two 24-byte coordinates, this field follows at
        /// offset 48.
        /// </summary>
        public int DataValid;
    }

    // Minimal declaration for fix mode
    public struct tGNSS_DOP_SV { public byte PosFixMode; }

    // Full mapping of tPOSITION_DATA per device header
    public struct tPOSITION_DATA
    {
        public byte PosValid;
        public byte OldValue;
        public TGPS_COORD Latitude;
        public TGPS_COORD Longitude;
        public double Altitude;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] NavStatus;
        public double HorizAccu;
        public double VertiAccu;
        public double Speed;
        public double Course;
        public double HDOP;
        public double VDOP;
        public double TDOP;
        public byte numSvs;
        public double LatDecimal;
        public double LonDecimal;
    }

    // ------------------------------
    // IO / GPS Init
    // ------------------------------
    public int InitializeIO()
    {
        lock (_lock)
        {
            // A repeated call returns 0 without touching the native libraries again.
            if (_ioInitialized) return 0;

            int rc;
            // Verify required libs present
            string iosPath = Path.Combine(libPath, IOsLib);
            string rtuPath = Path.Combine(libPath, RTULib);
            // Returns -1001 before any native call when either library file is missing.
            if (!File.Exists(iosPath) || !File.Exists(rtuPath)) return -1001;

            // Initialize RTU module first as required
            rc = RTUControl_Initialize(nint.Zero);
            // Each step returns the native code unchanged. An early failure leaves the later
            // modules unstarted.
            if (rc != 0) return rc;
            rc = RTUControl_Start();
            if (rc != 0) return rc;

            rc = IO_Initialize();
            if (rc != 0) return rc;
            rc = IO_Start();
            if (rc != 0) return rc;

            _ioInitialized = true;
            return 0;
        }
    }
    public Task<int> InitializeIOAsync() => Task.Run(InitializeIO);

    public int ReadAnalogInput(int input)
    {
        // Accepts indexes 0 to 3. Out-of-range input returns -1 without a native call.
        if (input is < 0 or > 3) return -1; // Controlled error for invalid index

        int attempts = 0;
        int value = 0;
        int rc = -2;
        // && binds tighter than ||, so the condition reads (i > 0 && rc != 0) || attempts == 0.
        // The first call always runs, even when ReadRetries is 0 or negative. With ReadRetries = 3
        // and every call failing, i takes the values 3, 2 and 1, giving three calls.
        for (int i = ReadRetries; i > 0 && rc != 0 || attempts == 0; i--)
        {
            rc = ANAGIO_GetAnalogIn(input, out value);
            attempts++;
        }
        // A successful read returns the raw value; exhausted retries return -2.
        return rc == 0 ? value : -2;
    }

    public Task<int> ReadAnalogInputAsync(int input) => Task.Run(() => ReadAnalogInput(input));

    public int ReadDigitalInput(int input)
    {
        if (input is < 0 or > 9) return -1;
        byte val = 0;
        int rc = -2;
        // A ReadRetries of zero or less is clamped to one attempt.
        int attempts = ReadRetries > 0 ? ReadRetries : 1;
        while (attempts > 0 && rc != 0)
        {
            attempts--;
            rc = DIGIO_Get_DIN((byte)input, out val);
        }
        return rc == 0 ? val : -2;
    }
    public Task<int> ReadDigitalInputAsync(int input) => Task.Run(() => ReadDigitalInput(input));

    public long ReadNumberOfInterrupts(int input)
    {
        if (input is < 0 or > 9) return -1L;
        ulong count = 0;
        int rc = -2;
        int attempts = ReadRetries > 0 ? ReadRetries : 1;
        while (attempts > 0 && rc != 0)
        {
            attempts--;
            rc = DIGIO_GetNumberOfInterrupts((byte)input, out count);
        }
        // The count is cast from ulong to long, so counts above long.MaxValue come back negative.
        return rc == 0 ? (long)count : -2L;
    }
    public Task<long> ReadNumberOfInterruptsAsync(int input) => Task.Run(() => ReadNumberOfInterrupts(input));

    public int SetDigitalOutput(int output, int value)
    {
        lock (_lock)
        {
            // Outputs 0 to 11 are valid. A bad index returns -1 and a value other than 0 or 1
            // returns -2, both checked before the native call.
            if (output is < 0 or > 11) return -1;
            if (value is not (0 or 1)) return -2;
            return DIGIO_Set_DOUT((byte)output, (byte)value);
        }
    }
    public Task<int> SetDigitalOutputAsync(int output, int value) => Task.Run(() => SetDigitalOutput(output, value));

    // Controlled approach for interrupt configure/remove, no resource handles
    public int ConfigureInterruptService(int input, bool enable)
    {
        lock (_lock)
        {
            if (input is < 0 or > 9) return -1;

            if (enable)
            {
                // Edge=1 (Rising), no handler, flags 0
                int rcE = DIGIO_ConfigureInterruptService((byte)input, 1, nint.Zero, 0);
                // A return of 51 is treated as success
                return rcE == 51 ? 0 : rcE;
            }
            else
            {
                // The removal code is returned as is. The 51-to-0 mapping applies only to
                // configuration.
                int rcRm = DIGIO_RemoveInterruptService((byte)input);
                return rcRm;
            }
        }
    }
    public Task<int> ConfigureInterruptServiceAsync(int input, bool enable) => Task.Run(() => ConfigureInterruptService(input, enable));

    public int EnableCAN(bool enable)
    {
        lock (_lock)
        {
            // Asking for the state already recorded returns 0 without a native call.
            if (enable == _canEnabled) return 0;
            int rc = DIGIO_Enable_Can(enable ? (byte)1 : (byte)0);
            // The flag changes only when the native call succeeds, so a failed request can be
            // retried.
            if (rc == 0) _canEnabled = enable;
            return rc;
        }
    }
    public Task<int> EnableCANAsync(bool enable) => Task.Run(() => EnableCAN(enable));

    public int InitializeGPS()
    {
        lock (_lock)
        {
            if (_gpsInitialized) return 0;

            string gpsPath = Path.Combine(libPath, GPS2Lib);
            if (!File.Exists(gpsPath)) return -1001;

            // These fixed settings are passed by reference to GPS_Initialize.
            var cfg = new TGPS_MODULE_CONFIGURATION
            {
                DeviceReceiverName = "GPS_UBLOX",
                ParamBaud = 4098,
                ParamParity = 4,
                ParamLength = 48,
                ProtocolName = "NMEA",
                GPSPort = 3
            };

            int rc = GPS_Initialize(ref cfg);
            if (rc != 0 && rc != 41) return rc; // allow already-initialized driver flow

            rc = GPS_Start();
            if (rc != 0 && rc != 42) return rc; // allow already-started driver flow

            // Configure fix preferences: allow 2D/3D, GPS/DGPS, reasonable MaxHAcc
            GPS_SetFixConfig(FLAG_G2 | FLAG_G3 | FLAG_D2 | FLAG_D3, 100);
            // The return codes of SetFixConfig and SetMeasurementRate are not checked, so a
            // failure in either does not stop initialization.
            GPS_SetMeasurementRate(1);

            int activeFlag;
            rc = GPS_IsActive(out activeFlag);
            // The flag is set only when the query succeeds and reports 1. If the receiver is
            // inactive, the method can still return 0 with the flag unset, and the next call
            // reruns the whole sequence, relying on the tolerated codes 41 and 42.
            if (rc == 0 && activeFlag == 1) _gpsInitialized = true;

            return rc;
        }
    }
    public Task<int> InitializeGPSAsync() => Task.Run(InitializeGPS);

    // Basic GPS fetch via the polling accessor
    public (int rc, double lat, double lon) GetGPSLatLonPolled()
    {
        // Takes no lock and does not check whether InitializeGPS has succeeded.
        var pos = new TGPS_POS();
        int rc = GPS_GetPosition_Polling(ref pos);
        // Both a native error and a fix marked invalid give (-1, 0, 0).
        if (rc != 0 || pos.DataValid == 0) return (-1, 0, 0);

        return (0, ToDecimalDegrees(in pos.Latitude), ToDecimalDegrees(in pos.Longitude));
    }
    public Task<(int rc, double lat, double lon)> GetGPSLatLonPolledAsync() => Task.Run(GetGPSLatLonPolled);

    // Convert degrees/minutes/seconds to decimal degrees
    private static double ToDecimalDegrees(in TGPS_COORD c)
    {
        // Example: 45 degrees, 30 minutes and 36 seconds gives 45 + 0.5 + 0.01 = 45.51. Dividing
        // by 60.0 and 3600.0 keeps the arithmetic floating-point.
        double dec = c.Degrees + (c.Minutes / 60.0) + (c.Seconds / 3600.0);
        // Southern and western hemispheres become negative, so 45.51 with Dir 'S' returns -45.51.
        if (c.Dir == (byte)'S' || c.Dir == (byte)'W') dec = -dec;
        return dec;
    }
}
