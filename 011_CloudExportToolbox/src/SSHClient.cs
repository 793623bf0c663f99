/*
 * Runs shell commands on a remote device over SSH and turns their text output into numbers and
 * dates. The constructor builds the client and a disarmed idle timer. Connect opens the session
 * and arms the timer, and every command re-arms it, so the session drops after the configured
 * period with no commands. After that drop, Connect must be called again. Every query goes through
 * SendCommandAsync, which returns null on any failure, and each query maps null or unparsable
 * output to a sentinel value: DateTime.MinValue, -1 or null.
 */
using Renci.SshNet;
using NLog;
using System.Globalization;
using System.Windows;

namespace CloudExport.Toolbox
{
    public class SSHClient: IDisposable
    {
        private SshClient? _client;
        /// <summary>
        /// One-shot timer: its period is always Infinite, so it fires at most once per reset.
        /// </summary>
        private Timer? _disconnectTimer;
        private readonly int _timeoutMilliseconds;
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Adds top's fields 2 and 4 on the Cpu(s) line and prints the integer part; for example,
        /// 1.2 + 0.5 prints 1.
        /// </summary>
        private const string getSystemAndCpuTime = "top -bn1 | grep \"Cpu(s)\" | awk '{print int($2 + $4)}'";
        /// <summary>
        /// Both memory commands read the second line of free's output; field 2 is the total, and
        /// field 3 (used by the other constant) is the used column.
        /// </summary>
        private const string getMemoryTotal = "free | awk 'NR==2{printf $2}'";
        private const string getFreeMemory = "free | awk 'NR==2{printf $3}'";
        /// <summary>
        /// The {0} is filled by string.Format, and the doubled braces escape awk's braces. If
        /// several df lines match the pattern, the output has several lines and fails integer
        /// parsing.
        /// </summary>
        private const string getDiskUsedSpace = "df | grep '{0}' | awk '{{print $3}}'";
        private const string getDiskAvaillableSpace = "df | grep '{0}' | awk '{{print $4}}'";
        private const string getDatetime = "date \"+%Y-%m-%d %H:%M:%S\"";
        /// <summary>
        /// Prints the fourth field of ping's summary line, the received count, so "1" means the
        /// reply arrived.
        /// </summary>
        public const string pingGoogle = "sudo ping -c 1 -W 0.2 8.8.8.8 | grep '1 packets transmitted' | awk '{print $4}'";
        /// <summary>
        /// Prints 1 when the HTTP status is 200 and 0 otherwise.
        /// </summary>
        public const string curl = "curl -s -o /dev/null -w \"%{http_code}\" http://example.com | awk '{print($1 == 200) ? 1 : 0}'";

        public bool Connected => _client?.IsConnected ?? false;
        public ConnectionInfo? ConnectionInfo => _client?.ConnectionInfo ?? null;

        /// <summary>
        /// A null or empty keyFile selects password authentication; any other value selects the key
        /// file, and the password is then unused.
        /// </summary>
        public SSHClient(string host, int port, string username, string password, int connectionTimeoutMilliseconds, string keyFile = "")
        {
            _timeoutMilliseconds = connectionTimeoutMilliseconds;
            if(string.IsNullOrEmpty(keyFile))
                _client = new SshClient(host, port, username, password);
            else
                _client = new SshClient(host, port, username, new PrivateKeyFile(keyFile));
            _disconnectTimer = new Timer(DisconnectClient, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Connect()
        {
            try
            {
                // An already open session is left alone, and the timer is not reset.
                if (!_client.IsConnected)
                {
                    _client.Connect();
                    ResetDisconnectTimer();
                }
            }
            catch(Exception e)
            {
                // Failures are shown and logged but never thrown, so callers must check Connected.
                System.Windows.MessageBox.Show("Cannot connect.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                logger.Info("Cannot connect!");
            }
        }

        /// <summary>
        /// Runs the command on a thread-pool thread so the caller's thread stays free.
        /// </summary>
        public async Task<string?> SendCommandAsync(string command)
        {
            try
            {
                if (!_client.IsConnected)
                    throw new InvalidOperationException("SSH client is not connected.");
                using var cmd = _client.CreateCommand(command);
                ResetDisconnectTimer();
                var result = await Task.Run(() => cmd.Execute());
                // Only newline characters are trimmed, from both ends; for example, "42\n" becomes
                // "42".
                return result.Trim('\n');
            }
            catch(Exception e)
            {
                logger.Error(e, $"Send command: '{command}' error!");
                return null;
            }
        }

        private void ResetDisconnectTimer()
        {
            _disconnectTimer.Change(_timeoutMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread, not the UI thread.
        /// </summary>
        private void DisconnectClient(object? state)
        {
            if (_client is not null && _client.IsConnected)
            {
                logger.Info("SSH connection timeout. Disconnecting.");
                _client.Disconnect();
            }
        }

        public void Dispose()
        {
            // The timer is disposed before the client, so the session ends with no further timeout
            // callbacks scheduled.
            if (_disconnectTimer != null)
            {
                _disconnectTimer.Dispose();
            }
            if (_client is not null)
            {
                if (_client.IsConnected)
                {
                    _client.Disconnect();
                }
                _client.Dispose();
            }
        }

        /// <summary>
        /// Tries up to three rounds of ping and then HTTP, and returns true on the first "1". Six
        /// failures, including null results, return false.
        /// </summary>
        public async Task<bool> CheckInternetConnection()
        {
            string? result = "";
            for(int i = 0; i < 3; i++)
            {
                result = await SendCommandAsync(pingGoogle);
                if(result is not null && result == "1") return true;
                result = await SendCommandAsync(curl);
                if(result is not null && result == "1") return true;
            }
            return false;
        }

        public async Task<DateTime> GetDeviceDatetime()
        {
            var datetime = await SendCommandAsync(getDatetime);
            if (datetime is not null)
            {
                DateTime dt;
                try
                {
                    // The result has an unspecified DateTimeKind: it is the device's clock as
                    // printed.
                    dt = DateTime.ParseExact(datetime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    return dt;
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;
        }

        public async Task<double> GetCPUUsage()
        {
            var cpuTime = await SendCommandAsync(getSystemAndCpuTime);
            if (cpuTime is not null)
            {
                if (int.TryParse(cpuTime, out int cpuTimeInt))
                {
                    return cpuTimeInt;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the tuple (used, total) as free reports them.
        /// </summary>
        public async Task<Tuple<double,double>?> GetMemoryInfo()
        {
            return await GetInfo(getFreeMemory, getMemoryTotal);
        }

        public async Task<Tuple<double, double>?> GetDiskInfo(string path)
        {
            // Closes the quote, inserts an escaped quote and reopens it, so a'b becomes a'\''b. A
            // null path formats as an empty pattern that matches every df line, which makes
            // parsing fail and the method return null.
            var safePath = path?.Replace("'", "'\\''");
            var diskInfo = await GetInfo(string.Format(getDiskUsedSpace, safePath), string.Format(getDiskAvaillableSpace, safePath));
            if (diskInfo is not null)
                return new Tuple<double, double>(diskInfo.Item1, diskInfo.Item1 + diskInfo.Item2);
            return null;
        }
        
        /// <summary>
        /// The second command runs only if the first returned output. Both outputs must parse as
        /// int, so values beyond int's range give null.
        /// </summary>
        private async Task<Tuple<double, double>?> GetInfo(string commandItem1, string commandItem2)
        {
            var item1 = await SendCommandAsync(commandItem1);
            if (item1 is not null)
            {
                var item2 = await SendCommandAsync(commandItem2);
                if(item2 is not null)
                {
                    if(int.TryParse(item1, out var item1Int) && int.TryParse(item2, out var item2Int))
                    {
                        return new Tuple<double, double>(item1Int, item2Int);
                    }
                }
            }
            return null;
        }
    }
}
