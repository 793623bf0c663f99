/*
 * Gets positions from a MiviRa device: Start initializes its IO and GPS on a background task, then
 * polls latitude and longitude about once per second and raises OnNewPosition for each successful
 * read. runId works as a generation counter: each loop captures it when it starts and ends once
 * Stop has incremented it.
 */
using NLog;
using mivira;

namespace gpslib
{
    public class OwaGPS : GPSParser
    {
        private MiviRa miviRa;
        private string LoggerPrefix = "OwaGPS";
        private bool isInitialized = false;
        private volatile int runId = 0;

        public OwaGPS(MiviRa miviRa)
        {
            this.miviRa = miviRa;
        }

        public override bool IsStarted { get; protected set; }
        public override event OnNewPositionEvent? OnNewPosition;

        /// <summary>
        /// IO is initialized before the GPS; any nonzero return code is logged and counts as
        /// failure.
        /// </summary>
        private async Task<bool> InitializeGpsAsync()
        {
            int ret;
            ret = await miviRa.InitializeIOAsync();
            if (ret != 0)
            {
                logger.Error($"{LoggerPrefix}Initializing IO and RTU failed: {ret}");
                return false;
            }

            ret = await miviRa.InitializeGPSAsync();
            if (ret != 0)
            {
                logger.Error($"{LoggerPrefix}Initializing GPS failed: {ret}");
                return false;
            }

            return true;
        }

        public override void Start()
        {
            if (!IsStarted)
            {
                IsStarted = true;
                // Captured so that a Stop during initialization keeps this task from starting a
                // polling loop, even if Start is called again.
                int run = runId;

                Task.Run(async () =>
                {
                    try
                    {
                        isInitialized = await InitializeGpsAsync();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"{LoggerPrefix}Initializing GPS error");
                        isInitialized = false;
                    }

                    if (run != runId)
                        return;

                    // When initialization fails, IsStarted is cleared so that a later Start can
                    // retry.
                    if (isInitialized)
                    {
                        await ReadDataAsync();
                    }
                    else
                        IsStarted = false;
                });
            }
        }

        public async Task ReadDataAsync()
        {
            int run = runId;
            while (IsStarted && run == runId)
            {
                try
                {
                    var (ret, latitude, longitude) = await miviRa.GetGPSLatLonPolledAsync();

                    // A nonzero ret skips this poll; exceptions are logged and the loop keeps
                    // going.
                    if (ret == 0)
                    {
                        OnNewPosition?.Invoke(DateTime.UtcNow, latitude, longitude);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LoggerPrefix}Read data error");
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        public override void Stop()
        {
            IsStarted = false;
            // Incrementing runId ends the current loop even if Start sets IsStarted back to true
            // before that loop checks it.
            runId++;
        }

        static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
