/*
 * Treats a text file as a data source. The background worker waits until the file exists and
 * raises Connected. Every reading interval it then reads the whole file, reports it through
 * RawData, and publishes its UTF-8 bytes through DataReceived. It publishes only when the text
 * starts with a timestamp in the configured format that is less than about one second old. Any
 * exception drops back to a fixed 5-second wait before checking the file again. IsConnected is
 * computed from IsStarted and the file's existence rather than stored.
 */
using CloudExport.Common.Models.Configuration;

using NLog;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudExport.DataReader.Connectors;
internal class FileConnector : DataConnector
{
    CancellationTokenSource? workerCts;
    Task? worker;

    TcpClient? tcpClient;

    public override event DataReceivedEvent? DataReceived;
    public override event ConnectedEvent? Connected;
    public override event RawDataEvent? RawData;

    PortConfig_AsciiFile portSettings;
    string Filepath => portSettings.Filepath;
    string DateTimeFormat => portSettings.DateTimeFormat;


    protected override string LoggerPrefix => Path.GetFileNameWithoutExtension(Filepath) + ": ";
    public override string ConnectionInfo => Path.GetFileNameWithoutExtension(Filepath) + ": ";
    public override bool IsStarted { get; protected set; }
    /// <summary>
    /// Checks the file system on every read. The setter discards its value.
    /// </summary>
    public override bool IsConnected
    {
        get
        {
            return (IsStarted && File.Exists(Filepath));
        }
        protected set
        {
        }
    }

    /// <summary>
    /// The explicit cast throws InvalidCastException if the configuration is not
    /// PortConfig_AsciiFile.
    /// </summary>
    public FileConnector(PortConfig_Base port_config)
    {
        portSettings = (PortConfig_AsciiFile)port_config;
    }
    /// <summary>
    /// Only the first call while stopped creates a worker.
    /// </summary>
    public override void Start()
    {
        if (!IsStarted)
        {
            IsStarted = true;
            workerCts = new CancellationTokenSource();
            worker = Task.Run(() => WorkerTask(workerCts));
        }
    }
    private async Task WorkerTask(CancellationTokenSource workerCts)
    {
        while (!workerCts.IsCancellationRequested)
        {
            try
            {
                try
                {
                    // The file's existence is checked only once per connection. If the file
                    // disappears later, the read throws and the worker falls back to the reconnect
                    // wait.
                    if (Connect())
                    {
                        while (!workerCts.IsCancellationRequested)
                        {
                            await ReadDataAsync(workerCts.Token);
                            await Helper.Delay(TimeSpan.FromMilliseconds(portSettings.ReadingIntervalMSec), workerCts.Token); // worker delay
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "FileConnector.WorkerTask error");
                }
            }
            finally
            {
                // The wait is skipped once cancellation is requested, so stopping does not wait 5
                // seconds.
                if (!workerCts.IsCancellationRequested)
                    await Helper.Delay(TimeSpan.FromSeconds(5), workerCts.Token); // wait for reconnect delay
            }
        }
        Debug.WriteLine("WorkerTast exited");
    }

    private bool Connect()
    {
        try
        {
            logger.Info($"{LoggerPrefix}Check if file exists");
            if (File.Exists(Filepath))
            {
                logger.Info($"{LoggerPrefix}File exists");
                Connected?.Invoke(this);
                return true;
            }
            else
            {
                logger.Info($"{LoggerPrefix}File not exist");
                return false;
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"{LoggerPrefix}Check file error");
            Debug.WriteLine($"{LoggerPrefix}Check file error " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads the entire file each cycle. RawData always gets the content, while DataReceived gets
    /// it only if CheckData accepts it.
    /// </summary>
    private async Task ReadDataAsync(CancellationToken token)
    {
        string rawData = await System.IO.File.ReadAllTextAsync(portSettings.Filepath);
        RawData?.Invoke(this, Helper.ConvertToAsciiAndHexString(rawData));
        if (CheckData(rawData))
        {
            Memory<byte> data = Encoding.UTF8.GetBytes(rawData).ToArray();
            DataReceived?.Invoke(this, data);
        }
    }

    /// <summary>
    /// Needs content longer than the format string. It parses exactly the first
    /// DateTimeFormat.Length characters with the invariant culture, which assumes a fixed-width
    /// format. The text passes only while UtcNow is before the timestamp plus 1000 ms. The parsed
    /// time is compared against UTC as-is, and a future timestamp always passes. Example: with
    /// format yyyyMMddHHmmss, the first 14 characters are parsed.
    /// </summary>
    public bool CheckData(string rawData)
    {
        if (string.IsNullOrEmpty(rawData))
            return false;
        else if (rawData.Length <= DateTimeFormat.Length)
            return false;
        else
        {
            string dt = rawData.Substring(0, DateTimeFormat.Length);
            if (DateTime.TryParseExact(dt, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
            {
                return DateTime.UtcNow < result.AddMilliseconds(1000);
            }
            return false;
        }
    }
    public override void Stop()
    {
        Task.Run(() => StopAsync());
    }
    /// <summary>
    /// Cancels and waits for the worker. IsStarted turns false afterwards, so IsConnected then
    /// reports false as well.
    /// </summary>
    public async Task StopAsync()
    {
        workerCts?.Cancel();
        if (worker != null)
        {
            await worker;
        }

        IsStarted = false;
    }
    public override void Restart()
    {
        Task.Run(() => RestartAsync());
    }
    /// <summary>
    /// Awaiting StopAsync first lets Start see IsStarted false and launch a new worker.
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        Debug.WriteLine("Start new task");
        Start();
    }
    /// <summary>
    /// Sending does nothing here.
    /// </summary>
    public override void Send(byte[] data)
    {

    }
}
