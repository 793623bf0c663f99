/*
 * Reads measurement rows from a database and sends them one at a time to a receiver on a
 * background thread, either through a serial port or to a single TCP client taken from a listener.
 * SenderInit sets up the database and the port or listener, and SenderStart launches Process.
 * Start, Pause, Stop and Close only change the shared state field, which the Process loop checks
 * on each pass. Process runs a small state machine: started leads to opened for serial or
 * notConnected for Ethernet, both lead to connected, and connected reads the row after lastId,
 * formats it in one of three output modes and writes it. Progress goes out through the dataCnt,
 * dataSent and dataSenderStatus events.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Text;
using dct;
using dmslib;
using System.IO.Ports;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Globalization;

namespace DataSender
{
    /// <summary>
    /// One instance serves one configured output. The fields state, lastId and sent are read and
    /// written both by the caller's methods and by the Process thread.
    /// </summary>
    public class DataSenderPort
    {
        /// <summary>
        /// Carries the sent counter as text, as built by RefreshLabelSend.
        /// </summary>
        public delegate void DataCnt(string cnt);
        /// <summary>
        /// Raised after each record has been written to the port or socket.
        /// </summary>
        public delegate void DataSent();
        /// <summary>
        /// Carries the translated name of the current State.
        /// </summary>
        public delegate void DataSenderStatus(string status);

        /// <summary>
        /// Copied from dst in the constructor. The rest of the code reads dst.connection directly.
        /// </summary>
        private DataSenderType.Connections connection;
        public DataSenderType dst;

        private const int BUFFER_SIZE = 1000000;

        private LngDictionary dictionary;

        /// <summary>
        /// The number shown in labelSent. In SendOnlyNewData mode it counts sent records; otherwise
        /// it mirrors lastId. It drops to 0 whenever RefreshLabelSend runs while lastId is 0.
        /// </summary>
        private int sent = 0;
        /// <summary>
        /// The one accepted client. Null makes the notConnected case wait for a new client.
        /// </summary>
        private Socket socket = null;
        /// <summary>
        /// Created once by SenderInit. It is stopped after a client connects and started again in
        /// notConnected, so only one client is served at a time.
        /// </summary>
        private TcpListener listener;
        private bool exportModifiedData = false;

        private JobType job = null;
        private MainData mainData = null;
        private DSData dsData = null;

        /// <summary>
        /// Process leaves its loop on closed or programClosed, or when a newer Process thread has
        /// replaced it. Each name is passed through the dictionary to form the status text.
        /// </summary>
        public enum State
        {
            started = 0,
            notConnected = 1,
            connected = 2,
            opened = 3,
            paused = 4,
            stopped = 5,
            closed = 6,
            programClosed = 7
        }

        /// <summary>
        /// Starts as closed, so the first call to Start goes through SenderInit and SenderStart.
        /// </summary>
        private State state = State.closed;
        private Window owner = null;

        private SerialPort serialPort = null;

        /// <summary>
        /// The Process thread that currently owns the loop. An older thread leaves its loop once
        /// this changes.
        /// </summary>
        private Thread processThread = null;
        private readonly object stateLock = new object();


        public event DataCnt dataCnt;
        public event DataSent dataSent;
        public event DataSenderStatus dataSenderStatus;

        public string name { get; set; }
        public string parameters { get; set; }
        public string connectionDescription { get; set; }
        public string labelSent { get; set; }

        private DB db = null;
        /// <summary>
        /// Id of the last row handed on. Each read asks for the row after it, and 0 means start
        /// from the beginning.
        /// </summary>
        private int lastId = 0;
        /// <summary>
        /// Newest id reported by the last successful read. The end of the loop compares it with
        /// lastId to choose how long to sleep.
        /// </summary>
        private int theHighestId = 0;
        private bool dataRepeater = false;
        /// <summary>
        /// Extra sleep in milliseconds after each pass in the connected state, used only when
        /// dataRepeater is set.
        /// </summary>
        private int period = 0;

        /// <summary>
        /// Decimal places kept in delimited-text output (mode 0).
        /// </summary>
        public int nrOfImportantDigits = 5;

        /// <summary>
        /// Decimal places kept in panel output (mode 1). SenderInit overwrites it from the export
        /// options.
        /// </summary>
        public int nrOfImportantDigitsMode2 = 3;

        /// <summary>
        /// Only stores references. No port, listener or database object exists until SenderInit
        /// runs.
        /// </summary>
        public DataSenderPort(Window owner, DataSenderType dst, LngDictionary dictionary, bool exportModifiedData, JobType job, MainData mainData, DSData dsData)
        {
            this.owner = owner;
            this.dictionary = dictionary;

            this.dst = dst;
            name = dst.name;
            connection = dst.connection;

            this.exportModifiedData = exportModifiedData;

            this.job = job;
            this.mainData = mainData;
            this.dsData = dsData;
        }

        /// <summary>
        /// Prepares the database and the output channel. It must run before SenderStart, which
        /// returns without doing anything if the port or listener is missing.
        /// </summary>
        public void SenderInit(bool dataRepeater, int period)
        {
            DataExportOptionsType desHelper = new DataExportOptionsType(mainData);
            nrOfImportantDigitsMode2 = desHelper.DigitsPrograms;

            this.dataRepeater = dataRepeater;
            this.period = period;

            // Raises dataCnt at once, so a handler must already be attached before this call.
            RefreshLabelSend();

            // Takes the server address from the first channel, so channelList must not be empty.
            db = new DB(DB.GetConnectionString(dsData.channelList[0].serverIp, mainData), mainData);

            if (dst.connection == DataSenderType.Connections.COM)
            {
                connectionDescription = dictionary.Translate("COM");
                // The port is created and opened only once. After the stopped case has set
                // serialPort to null, the next call creates and opens it again.
                if (serialPort == null)
                {
                    serialPort = new SerialPort();

                    serialPort.PortName = dst.comPort;
                    serialPort.BaudRate = dst.comBaudrate;
                    serialPort.DataBits = dst.dataBits;
                    serialPort.Parity = dst.parity;
                    serialPort.StopBits = dst.stopBits;
                    serialPort.WriteBufferSize = 20;

                    parameters = $"{serialPort.PortName}, {serialPort.BaudRate}, {serialPort.DataBits}, {serialPort.Parity}, {serialPort.StopBits}";

                    // Throws to the caller if the port cannot be opened. In that case serialPort
                    // is released, so the next call creates and opens it again.
                    try
                    {
                        serialPort.Open();
                    }
                    catch
                    {
                        serialPort.Dispose();
                        serialPort = null;
                        throw;
                    }
                }
            }
            else
            {
                connectionDescription = dictionary.Translate("ETH");
                // Bound to IPAddress.Any, so clients can connect on every interface. Later calls
                // reuse the existing listener.
                if (listener == null)
                {
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, dst.ethPort);
                    listener = new TcpListener(endPoint);
                    listener.Start();
                }

                // Builds one line per active adapter, each an adapter description followed by a
                // colon and the port. The localhost entry always comes last.
                parameters = "";

                foreach (ActiveAdapters aa in GetActiveNetworkAdapters())
                {
                    if (string.IsNullOrWhiteSpace(parameters)) parameters += $"{aa.Description}:{dst.ethPort}";
                    else parameters += $"{Environment.NewLine}{aa.Description}:{dst.ethPort}";
                }
            }
        }

        private List<string> GetIps()
        {
            List<string> ips = new List<string>();

            List<NetworkAdapters.Parameters> networkAdapters = NetworkAdapters.GetList();

            foreach (var x in networkAdapters)
            {
                if (x.isUp == OperationalStatus.Up)
                {
                    ips.Add(x.Ip);
                }    
            }

            ips.Add("127.0.0.1");

            return ips;
        }

        public class ActiveAdapters
        {
            public string Ip { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Keeps only adapters whose status is Up, then always appends a localhost entry. The list
        /// is therefore never empty.
        /// </summary>
        private List<ActiveAdapters> GetActiveNetworkAdapters()
        {
            List<ActiveAdapters> ips = new List<ActiveAdapters>();

            List<NetworkAdapters.Parameters> networkAdapters = NetworkAdapters.GetList();

            foreach (var x in networkAdapters)
            {
                if (x.isUp == OperationalStatus.Up)
                {
                    ips.Add(new ActiveAdapters() { Ip=x.Ip, Description=x.Name+": "+x.Ip } );
                }
            }

            ips.Add(new ActiveAdapters() { Ip = "127.0.0.1", Description = "localhost: 127.0.0.1" });

            return ips;
        }

        /// <summary>
        /// Sets state to started before the thread runs, so the first status report from Process
        /// says started. Each call starts a new Process thread.
        /// </summary>
        public void SenderStart()
        {        
            if (dst.connection == DataSenderType.Connections.COM)
            {
                connectionDescription = dictionary.Translate("COM");
                if (serialPort == null) return;
            }
            else
            {
                if (listener == null) return;
            }

            state = State.started;

            Thread thread = new Thread(Process);
            // A background thread, so it does not keep the application alive when it exits.
            thread.IsBackground = true;
            processThread = thread;
            thread.Start();
        }

        /// <summary>
        /// Replaces the placeholder "[sep]" in the format with the data separator and appends one
        /// more separator. For example, the format "HH:mm[sep]ss" with ";" gives "hh:mm;ss;", ready
        /// for the values that follow. InvariantCulture keeps ':' and '/' in the format literal.
        /// </summary>
        public string ConvertDateTimeFormat(DataSenderSettings dataSenderSettings, DateTime datetime)
        {
            string sep = dataSenderSettings.DataSeparator;
            string dateAndTimeFormat = dataSenderSettings.DateAndTimeFormat.Replace("[sep]", sep);

            return datetime.ToString(dateAndTimeFormat, CultureInfo.InvariantCulture) + sep;
        }

        /// <summary>
        /// Rounds each value to nrOfImportantDigits places and formats it with the current culture.
        /// It then changes the decimal mark to DecimalSeparator and joins the values with
        /// DataSeparator, with no trailing separator. Example: 2.5 and 10 with decimal "," and
        /// separator ";" give "2,5;10". An empty list gives an empty string.
        /// </summary>
        public string CreateStringFromData(DataSenderSettings dataSenderSettings, List<float> data)
        {
            string str = "";

            for (int i=0;i<data.Count;i++)
            {
                double value = ConvertDouble.ToDouble(data[i], nrOfImportantDigits);
                string v = Math.Round(value, nrOfImportantDigits).ToString();

                if (dataSenderSettings.DecimalSeparator == ".") v = v.Replace(",", ".");
                else v = v.Replace(".", ",");

                if (i < data.Count - 1) str += v + dataSenderSettings.DataSeparator;
                else str += v;
            }

            return str;
        }

        /// <summary>
        /// Builds the escape-coded text for one of the four panel displays: a line of names
        /// followed by a line of values. If there are more or fewer names than values, it returns
        /// only ESC followed by "T".
        /// </summary>
        public string CreateStringFromDataMode1(int displayNumber, DataSenderSettings dataSenderSettings, List<float> data)
        {
            if (dataSenderSettings.channelNames.Count != data.Count)
            {
                string msg = ((char)27).ToString(); //ESC
                return msg + "T";
            }

            StringBuilder str = new StringBuilder();
            str.Append(GetChannelNamesLine(displayNumber, dataSenderSettings.channelNames));
            str.Append(GetDataLine(displayNumber, data));

            return str.ToString();
        }

        /// <summary>
        /// Builds a block that starts with "&amp;&amp;", then a date line and a time line with
        /// fixed prefixes, then one line per value, and ends with "!!". A value is written only if
        /// a non-blank code sits at the same index. Values past the end of witsCodes are dropped,
        /// so codes ["A1",""] with data [12.5,3] give only the line "A112.5". Commas in the values
        /// become dots.
        /// </summary>
        public string CreateStringFromDataMode2(DataSenderSettings dataSenderSettings, DateTime datetime, List<float> data)
        {
            StringBuilder str = new StringBuilder();
            str.AppendLine("&&");
            str.AppendLine("1705" + datetime.ToString("yyMMdd"));
            str.AppendLine("1706" + datetime.ToString("HHmmss"));

            for (int i = 0; i < data.Count; i++)
            {
                if (i < dataSenderSettings.witsCodes.Count)
                {
                    if (!string.IsNullOrWhiteSpace(dataSenderSettings.witsCodes[i])) str.AppendLine(dataSenderSettings.witsCodes[i] + data[i].ToString().Replace(",", "."));
                }
            }

            str.AppendLine("!!");

            return str.ToString();
        }

        /// <summary>
        /// Display n uses the names at indexes 4n to 4n+3, after ESC, "H" and the number 200n+100.
        /// For example, display 1 gets "H300" and names 4 to 7. Missing names are shown as "-".
        /// </summary>
        private string GetChannelNamesLine(int displayNumber, List<string> names)
        {
            StringBuilder str = new StringBuilder();

            int ind = displayNumber * 4;
            string pre = ((char)27).ToString(); //ESC
            string pre2 = pre + "H" + (displayNumber * 200 + 100).ToString();
            
            str.Append(pre2);
            for(int i=ind;i<ind+4;i++)
            {
                if(i< names.Count) str.Append(ConvertNameTo10Characters(names[i]));
                else str.Append(ConvertNameTo10Characters(("-")));
            }
            str.Append(Environment.NewLine);

            return str.ToString();    
        }

        /// <summary>
        /// Always returns exactly 10 characters. "Pressure" gets two spaces added, and a longer
        /// name is cut to its first 10 characters.
        /// </summary>
        private string ConvertNameTo10Characters(string name)
        {
            if (name.Length > 10) return name.Remove(10);
            else
            {
                string str = new string(' ', 10 - name.Length);

                return name + str;
            }
        }

        /// <summary>
        /// Same layout as the names line, but the position number is 200n+200 (display 1 gives
        /// "H400"). Missing values are written as 0.
        /// </summary>
        private string GetDataLine(int displayNumber, List<float> data)
        {
            StringBuilder str = new StringBuilder();

            int ind = displayNumber * 4;
            string pre = ((char)27).ToString(); //ESC
            string pre2 = pre + "H" + (displayNumber * 200 + 200).ToString();

            str.Append(pre2);
            for (int i = ind; i < ind + 4; i++)
            {
                if (i < data.Count) str.Append(ConvertNumberTo10CharString(data[i]));
                else str.Append(ConvertNumberTo10CharString(0f));
            }
            str.Append(Environment.NewLine);

            return str.ToString();
        }

        /// <summary>
        /// Rounds to nrOfImportantDigitsMode2 places and pads the result to 10 characters. Text
        /// longer than 10 characters keeps its first 8 characters plus "..", so "12345678901"
        /// becomes "12345678..".
        /// </summary>
        private string ConvertNumberTo10CharString(float value)
        {
            double v = ConvertDouble.ToDouble(value, nrOfImportantDigitsMode2);
            string a = Math.Round(v, nrOfImportantDigitsMode2).ToString();
            if (a.Length > 10)
            {
                a = a.Remove(8) + "..";
                return a;
            }
            else
            {
                string str = new string(' ', 10 - a.Length);

                return a + str;
            }
        }

        /// <summary>
        /// From paused, only the state changes and the running loop picks up again. From any other
        /// state, the output is set up again and a new Process thread is started.
        /// </summary>
        public void Start()
        {              
            if (state != State.paused)
            {
                lock (stateLock)
                {
                    SenderInit(dataRepeater, period);
                    SenderStart();
                }
            }

            // Needed for the resume path, which skips SenderStart.
            state = State.started;
            RefreshLabelSend();
        }

        /// <summary>
        /// The loop notices this only at the start of its next pass. A thread waiting in
        /// AcceptSocket keeps waiting.
        /// </summary>
        public void Pause()
        {
            state = State.paused;
            RefreshLabelSend();
        }

        /// <summary>
        /// The loop's stopped case does the cleanup, then sets closed so the thread ends.
        /// </summary>
        public void Stop()
        {
            state = State.stopped;
            RefreshLabelSend();
        }

        /// <summary>
        /// programClosed ends the loop. Stopping the listener makes a waiting AcceptSocket throw;
        /// the catch swallows it, and the loop then sees the new state and exits.
        /// </summary>
        public void Close()
        {
            state = State.programClosed;

            if (listener != null)
            {
                listener.Stop();
            }

            if (dst.connection != DataSenderType.Connections.Ethernet)
            {
                if(serialPort != null) serialPort.Close();
            }
        }

        /// <summary>
        /// Runs on whichever thread calls it, including the Process thread, so WPF handlers of
        /// dataCnt are not on the UI thread.
        /// </summary>
        public void RefreshLabelSend()
        {
            if (lastId == 0) sent = 0;
            labelSent = $"{sent}";
            dataCnt(labelSent);
        }

        /// <summary>
        /// Each pass handles the current state once, then sleeps for 100 ms when caught up (lastId
        /// equals theHighestId) and otherwise for 1 ms.
        /// </summary>
        private void Process()
        {             
            int startId = -1;
            int theNewestId = 0;
            
            dataSenderStatus(dictionary.Translate(state.ToString()));

            while ((state != State.programClosed) && (state != State.closed) && (Thread.CurrentThread == processThread))
            {                              
                switch (state)
                {
                    case State.started:
                        {
                            if (dst.connection == DataSenderType.Connections.COM)
                            {
                                state = State.opened;
                                dataSenderStatus(dictionary.Translate(state.ToString()));
                            }
                            else
                            {
                                state = State.notConnected;
                                dataSenderStatus(dictionary.Translate(state.ToString()));
                            }
                        }
                        break;

                    // The listener is started again here because it was stopped after the previous
                    // client. AcceptSocket blocks until a client connects.
                    case State.notConnected:
                        {
                            if (socket == null)
                            {
                                try
                                {
                                    listener.Start();
                                    dataSenderStatus(dictionary.Translate(state.ToString()));
                                    socket = listener.AcceptSocket();
                                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                                    if (state != State.notConnected)
                                    {
                                        break;
                                    };
                                }
                                catch
                                {
                                }
                            }

                            if (socket != null)
                            {
                                // Stops accepting, so further clients are refused while this one
                                // is served.
                                listener.Stop();

                                // Moves lastId up to the highest current id among the units, so
                                // rows that already exist are skipped. Top ids [120, 95] give
                                // lastId 120. If the read fails, the loop waits one second and
                                // retries while staying in this state.
                                if (dsData.dataSenderSettings.SendOnlyNewData)
                                {
                                    List<int> ttt = new List<int>();

                                    if (db.ReadTopIdsOnePerUnit(dsData.channelList, ref ttt))
                                    {
                                        for (int k = 0; k < ttt.Count; k++)
                                        {
                                            if (ttt[k] > lastId) lastId = ttt[k];
                                        }

                                        state = State.connected;
                                        dataSenderStatus(dictionary.Translate(state.ToString()));
                                    }
                                    else Thread.Sleep(1000);
                                }
                                else
                                {
                                    state = State.connected;
                                    dataSenderStatus(dictionary.Translate(state.ToString()));
                                }
                            }
                        }
                        break;

                    // The serial version of the step above, with no client to wait for.
                    case State.opened:
                        {
                            if (dsData.dataSenderSettings.SendOnlyNewData)
                            {
                                List<int> ttt = new List<int>();

                                if (db.ReadTopIdsOnePerUnit(dsData.channelList, ref ttt))
                                {
                                    for (int k = 0; k < ttt.Count; k++)
                                    {
                                        if (ttt[k] > lastId) lastId = ttt[k];
                                    }

                                    state = State.connected;
                                    dataSenderStatus(dictionary.Translate(state.ToString()));
                                }
                                else Thread.Sleep(1000);
                            }
                            else
                            {
                                state = State.connected;
                                dataSenderStatus(dictionary.Translate(state.ToString()));
                            }
                        }
                        break;

                    case State.connected:
                        {
                            List<float> tmpData = new List<float>();
                            string buff = "";

                            // On success, startId becomes the next lastId and theNewestId is the
                            // newest id in the database.
                            if (db.ReadDataLineAllChannels(lastId, dsData.channelList, exportModifiedData, out tmpData, out DateTime datetime, out startId, out theNewestId))
                            {
                                theHighestId = theNewestId;

                                // The whole record is built into one string and sent with a single
                                // call. ASCII encoding turns non-ASCII characters into '?'.
                                if (dst.connection == DataSenderType.Connections.Ethernet)
                                {
                                    if (dsData.dataSenderSettings.OutputStreamMode == 0)
                                    {
                                        if (dsData.dataSenderSettings.SendDateAndTime) buff += ConvertDateTimeFormat(dsData.dataSenderSettings, datetime);
                                        buff += CreateStringFromData(dsData.dataSenderSettings, tmpData);
                                        buff += "\r" + "\n"; // CR/LF
                                    }
                                    else if (dsData.dataSenderSettings.OutputStreamMode == 1)
                                    {
                                        // All four displays are joined into one send.
                                        for (int i = 0; i < 4; i++)
                                        {
                                            buff += CreateStringFromDataMode1(i, dsData.dataSenderSettings, tmpData);
                                        }
                                    }
                                    else if (dsData.dataSenderSettings.OutputStreamMode == 2)
                                    {
                                        buff += CreateStringFromDataMode2(dsData.dataSenderSettings, datetime, tmpData);
                                    }

                                    try
                                    {
                                        byte[] byteData = Encoding.ASCII.GetBytes(buff);
                                        socket.Send(byteData);

                                        dataSent();
                                        buff = "";

                                        // lastId moves on only after Send succeeds, so the same
                                        // record is read again once a new client connects.
                                        lastId = startId;
                                    }
                                    catch(Exception e)
                                    {
                                        // Logs the error and the state of the adapter behind the
                                        // local address. It then drops the socket and goes back to
                                        // notConnected to wait for a new client.
                                        MyLog.Write(mainData, $"Send data error:{Environment.NewLine}{e.Message}");
                                        string ip = ((socket.LocalEndPoint as IPEndPoint)).Address.ToString();
                                        string description = null;
                                        if (NetworkAdapters.CheckAdapterState(ip, ref description)) MyLog.Write(mainData, $"Network adapter '{description}', IP: {ip} is up");
                                        else MyLog.Write(mainData, $"Network adapter '{description}', IP: {ip} is down");

                                        socket.Dispose();
                                        socket.Close();
                                        socket = null;
                                        state = State.notConnected;
                                    }
                                }
                                else
                                {
                                    // On serial, lastId moves on before the write.
                                    lastId = startId;
                                    try
                                    {
                                        if (dsData.dataSenderSettings.OutputStreamMode == 0)
                                        {
                                            if (dsData.dataSenderSettings.SendDateAndTime) buff += ConvertDateTimeFormat(dsData.dataSenderSettings, datetime);
                                            buff += CreateStringFromData(dsData.dataSenderSettings, tmpData);
                                            buff += "\r" + "\n"; // CR/LF
                                            serialPort.Write(buff);
                                        }
                                        else if (dsData.dataSenderSettings.OutputStreamMode == 1)
                                        {
                                            // Each display is written on its own, with 20 ms between
                                            // writes.
                                            for (int i = 0; i < 4; i++)
                                            {
                                                buff = CreateStringFromDataMode1(i, dsData.dataSenderSettings, tmpData);
                                                serialPort.Write(buff);
                                                Thread.Sleep(20);
                                            }
                                        }
                                        else if (dsData.dataSenderSettings.OutputStreamMode == 2)
                                        {
                                            buff += CreateStringFromDataMode2(dsData.dataSenderSettings, datetime, tmpData);
                                            serialPort.Write(buff);
                                        }

                                        dataSent();
                                    }
                                    catch (Exception e)
                                    {
                                        MyLog.Write(mainData, $"Send data error:{Environment.NewLine}{e.Message}");
                                    }
                                }

                                // Without SendOnlyNewData the counter shows the row id, not a
                                // count. With it, the counter goes up by one per record.
                                if (!dsData.dataSenderSettings.SendOnlyNewData) sent = lastId;
                                else  sent += 1;

                                RefreshLabelSend();
                            }
                            else
                            {
                                // No new row. If the newest id is below lastId, the data is
                                // treated as out of range and reading starts again from 0. With
                                // dataRepeater, reading also starts again from 0 so the data is
                                // sent again.
                                Thread.Sleep(300);
                                if (theNewestId < lastId) // out of range
                                {
                                    lastId = 0;
                                    RefreshLabelSend();
                                }

                                if(dataRepeater)
                                {
                                    lastId = 0;
                                    RefreshLabelSend();
                                }
                            }

                            if(dataRepeater) Thread.Sleep(period);
                        }
                        break;

                    // Sends the paused status again every 100 ms while paused.
                    case State.paused:
                        {
                            dataSenderStatus(dictionary.Translate(state.ToString()));
                            Thread.Sleep(100);
                        }
                        break;

                    // Sets closed so the loop ends after this pass, resets lastId to 0 and
                    // releases the connection. Setting serialPort to null makes SenderInit open a
                    // new port next time. The Ethernet listener is left in place and reused.
                    case State.stopped:
                        {
                            dataSenderStatus(dictionary.Translate(state.ToString()));
                            lock (stateLock)
                            {
                                // A Start that came first has already handed over to a new thread.
                                if (state != State.stopped || Thread.CurrentThread != processThread) break;
                                state = State.closed;
                                lastId = 0;

                                if (dst.connection == DataSenderType.Connections.Ethernet)
                                {
                                    socket?.Close();
                                    socket?.Dispose();
                                    socket = null;
                                }
                                else
                                {
                                    serialPort?.Close();
                                    serialPort?.Dispose();
                                    serialPort = null;
                                }
                            }

                        }
                        break;

                    case State.closed:
                        {
                        }
                        break;
                }

                if (lastId == theHighestId) Thread.Sleep(100);
                else Thread.Sleep(1);
            }
        }
    }
}
