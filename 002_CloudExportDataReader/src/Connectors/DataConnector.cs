/*
 * Base for all connectors: it declares their events, state and lifecycle methods, and keeps a
 * reconnection backoff. The backoff resets whenever a subclass raises Connected.
 */
using CloudExport.Common.Models.Configuration;

using NLog;

namespace CloudExport.DataReader.Connectors;

public abstract class DataConnector
{
    protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public delegate void ConnectedEvent(object sender);
    public delegate void DataReceivedEvent(object sender, Memory<byte> data);
    public delegate void RawDataEvent(object sender, string data);
    public abstract event DataReceivedEvent DataReceived;
    public abstract event ConnectedEvent Connected;
    public abstract event RawDataEvent RawData;

    protected abstract string LoggerPrefix { get; }
    public abstract string ConnectionInfo { get; }
    public abstract bool IsStarted { get; protected set; }
    public abstract bool IsConnected { get; protected set; }
    public abstract void Start();
    public abstract void Stop();
    public abstract void Restart();
    public abstract void Send(byte[] data);

    /// <summary>
    /// Current reconnection delay in seconds, starting at 5.
    /// </summary>
    int connectionDelay = 5;


    protected DataConnector()
    {
        // The event is abstract, so this subscription lands on the subclass's event. Every
        // Connected the subclass raises then resets the backoff.
        Connected += DataConnector_Connected;
    }
    private void DataConnector_Connected(object sender)
    {
        connectionDelay = 5;
    }
    /// <summary>
    /// Returns the current delay, then doubles it while it is below 320. The sequence is 5, 10, 20,
    /// 40, 80, 160, 320, 320 and so on, until Connected resets it to 5.
    /// </summary>
    internal TimeSpan GetReconnectionDelay()
    {
        TimeSpan delay = TimeSpan.FromSeconds(connectionDelay);
        if (connectionDelay < 320)
            connectionDelay *= 2;
        logger.Info($"{LoggerPrefix}Get reconnection delay = {delay.TotalSeconds}sec");
        return delay;
    }
}
