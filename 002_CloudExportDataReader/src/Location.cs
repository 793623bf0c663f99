/*
 * Tracks the device position and stores it in the database at intervals. A GPS source chosen from
 * settings pushes fixes through OnNewPosition into a shared GPSData, which is locked on itself.
 * StartAsync runs on the thread pool, copies that record under the lock and writes it outside the
 * lock, at most once per SaveLocationPeriodSec. If the parser fails to start or later stops, the
 * loop waits 10 seconds and starts it again until the token is cancelled, which Stop does along
 * with stopping the parser.
 */
using CloudExport.Common.Enums;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;
using gpslib;
using NLog;
using mivira;

namespace CloudExport.DataReader
{
    public class Location
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IDBWriter db;
        private readonly GPSSettings settings;
        private GPSParser gpsParser;
        private GPSData gpsData = new();
        public bool IsStarted { get; private set; }
        private CancellationTokenSource cancelTokenSource;

        private readonly int simulationOffset = 0;

        public Location(GPSSettings settings, IDBWriter db, int simulationOffset = 0, MiviRa miviRa = null)
        {
            this.settings = settings;

            // Clamps the period to at least 1 second so the save loop always waits between passes.
            // The settings object passed in is itself changed.
            if (settings.SaveLocationPeriodSec < 1)
                settings.SaveLocationPeriodSec = 1;

            this.db = db;
            this.simulationOffset = simulationOffset;

            // Chooses the emulator, an NMEA0183 serial port, or the OWA source. Any other source
            // or protocol throws NotImplementedException from the constructor.
            gpsParser = settings.DataSource switch
            {
                GPSDataSources.Emulator => new GPSSimulator(simulationOffset),
                GPSDataSources.Port => settings.Protocol switch
                {
                    GPSProtocols.NMEA0183 => new Nmea0183_COM(settings.SerialPortName, settings.SerialPortBaudrate),
                    _ => throw new NotImplementedException(),
                },
                GPSDataSources.OWA => new OwaGPS(miviRa),
                _ => throw new NotImplementedException(),
            };

            gpsParser.OnNewPosition += GpsParser_OnNewPosition;
        }

        private void GpsParser_OnNewPosition(DateTime dateTime, double latitude, double longitude)
        {
            // gpsData is never reassigned, so it can serve as the lock object. The three fields
            // are updated together, so the save loop never copies a mixed fix.
            lock (gpsData)
            {
                gpsData.Timestamp = dateTime.ToUnixTime();
                gpsData.Latitude = latitude;
                gpsData.Longitude = longitude;
            }
        }

        public void Start()
        {
            IsStarted = true;
            cancelTokenSource = new();
            cancelTokenSource.Token.ThrowIfCancellationRequested();
            // The loop runs detached, and StartAsync catches and logs its own exceptions, so none
            // reach the caller of Start.
            Task.Run(() => StartAsync(cancelTokenSource.Token));
        }

        public void Stop()
        {
            cancelTokenSource?.Cancel();
            gpsParser.Stop();
            IsStarted = false;
        }

        public async Task StartAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    bool started = await StartParserAsync(token);
                    if (started)
                    {
                        long previousTimestamp = 0;

                        while (gpsParser.IsStarted && !token.IsCancellationRequested)
                        {
                            GPSData gpsDataToSave = null;

                            lock (gpsData)
                            {
                                // Only a fix with a new timestamp is written. previousTimestamp
                                // advances only after a successful write, so a failed write
                                // retries the same fix next period. Before any fix arrives the
                                // timestamp still equals the initial 0, so the loop logs a warning
                                // instead.
                                if (gpsData.Timestamp != previousTimestamp)
                                {
                                    gpsDataToSave = new GPSData(gpsData.Timestamp, gpsData.Latitude, gpsData.Longitude);
                                }
                            }

                            if (gpsDataToSave != null)
                            {
                                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                                if (await db.WriteGPSDataAsync(gpsDataToSave))
                                {
                                    stopwatch.Stop();
                                    logger.Debug($"GPS data saved in DB: {gpsDataToSave.TimestampUtc:HH:mm:ss}, {gpsDataToSave.Latitude}, {gpsDataToSave.Longitude}, {stopwatch.ElapsedMilliseconds}ms");
                                    previousTimestamp = gpsDataToSave.Timestamp;
                                }
                                else
                                {
                                    stopwatch.Stop();
                                    logger.Error($"GPS data saved into DB error. {gpsDataToSave.TimestampUtc:HH:mm:ss}, {gpsDataToSave.Latitude}, {gpsDataToSave.Longitude}");
                                }
                            }
                            else
                            {
                                logger.Warn("Waiting for GPS data.");
                            }

                            await Helper.Delay(TimeSpan.FromSeconds(settings.SaveLocationPeriodSec), token);

                            gpsDataToSave = null;
                        }
                    }

                    // Reached when the parser did not start or has stopped. The 10-second pause
                    // throttles restart attempts.
                    await Helper.Delay(TimeSpan.FromSeconds(10), token);

                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { logger.Error(ex, "DataSender Tcp Listener error. "); }
        }

        private async Task<bool> StartParserAsync(CancellationToken token)
        {
            if (settings.DataSource == GPSDataSources.Emulator)
                logger.Info($"Starting GPS Simulator...");
            else if (settings.DataSource == GPSDataSources.OWA)
                logger.Info($"Starting GPS {settings.DataSource}...");
            else
                logger.Info($"Starting GPS {settings.DataSource}/{settings.Protocol}...");

            try
            {
                gpsParser.Start();
                // The parser gets 5 seconds to come up, and its IsStarted then decides whether
                // polling begins.
                await Helper.Delay(TimeSpan.FromSeconds(5), token);
                return gpsParser.IsStarted;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StartGPSParser error");
                return false;
            }
        }
    }
}
