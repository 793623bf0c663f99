/*
 * Polls a DB for the newest running torque job, maps its channels, and mirrors their latest
 * readings into change-notifying properties while raising JobStarted, NewData and ButtonReleased.
 * A background loop started by the constructor waits until ReadLastJobData returns an unstopped
 * job with the expected flange-torque unit layout, builds a flat channel list with GetChannelList,
 * then reads the newest data line each period through ReadData. Pressure peaks drive the
 * Tightening state, which is written back to the tightening channel through SetValue when the
 * stored flag disagrees. The Set methods retry SetValue on a pool thread until the polled value
 * matches, so they depend on that loop running. ClearJob ends the inner read loop and lets the
 * outer loop search for a job again.
 */
using dct;
using dmslib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorqueTesting.models;

namespace TorqueTesting
{
    /// <summary>
    /// Property notifications and the three events are raised from the polling loop's pool thread,
    /// not from the thread that created the object.
    /// </summary>
    public class DmsDB : INotifyPropertyChangedBase
    {
        public delegate void NewDataEvent(DateTime timestamp, float value);
        public delegate void JobStartedEvent(object sender);
        public delegate void ButtonReleasedEvent(object sender);
        public event JobStartedEvent JobStarted;
        public event NewDataEvent NewData;
        public event ButtonReleasedEvent ButtonReleased;

        private readonly MainData mainData;
        private readonly LngDictionary dictionary;
        private readonly Settings settings;

        private DB db;
        private float _pressure;
        private float _torqueSetpoint;
        private float _torqueOvertight;
        private float _torque;
        private float _toolFactor;
        private JobType _job;
        private bool _jobRunning;
        private bool _tightening;
        private DateTime _lastRecordDateTime;
        /// <summary>
        /// Channel handles taken from the flattened list when a job is picked up; they stay null
        /// until then, which makes the Set methods return without doing anything.
        /// </summary>
        ChannelViewType TighteningChannel;
        ChannelViewType ToolFactorChannel;
        ChannelViewType TorqueSetpointChannel;
        ChannelViewType TorqueOvertightChannel;
        /// <summary>
        /// Per-setter request counters; each Set call increments one, so an older retry loop for
        /// the same value sees a newer number and stops.
        /// </summary>
        private int _toolFactorRequest;
        private int _torqueSetpointRequest;
        private int _torqueOvertightRequest;


        #region Properties

        /// <summary>
        /// Setting Job also notifies JobRunning, although the JobRunning field is changed
        /// separately; ClearJob and the polling loop set both.
        /// </summary>
        public JobType Job
        {
            get { return _job; }
            set
            {
                if (_job != value)
                {
                    _job = value;
                    OnPropertyChanged("Job");
                    OnPropertyChanged("JobRunning");
                }
            }
        }
        public bool JobRunning
        {
            get { return _jobRunning; }
            set
            {
                if (_jobRunning != value)
                {
                    _jobRunning = value;
                    OnPropertyChanged("JobRunning");
                }
            }
        }
        public float Pressure
        {
            get { return _pressure; }
            set
            {
                if (_pressure != value)
                {
                    _pressure = value;
                    OnPropertyChanged("Pressure");
                    OnPropertyChanged("PressureRounded");
                }
            }
        }
        /// <summary>
        /// Rounded to settings.PressureRounding decimal places at read time; Pressure's setter
        /// raises its change notice.
        /// </summary>
        public float PressureRounded => (float)Math.Round(Pressure, settings.PressureRounding);
        public bool Tightening
        {
            get { return _tightening; }
            set
            {
                if (_tightening != value)
                {
                    _tightening = value;
                    OnPropertyChanged("Tightening");
                    // ButtonReleased fires only on a true-to-false change, because the setter
                    // returns early when the value is unchanged.
                    if (!value)
                    {
                        ButtonReleased?.Invoke(this);
                    }
                }
            }
        }
        public float TorqueSetpoint
        {
            get { return _torqueSetpoint; }
            set
            {
                if (_torqueSetpoint != value)
                {
                    _torqueSetpoint = value;
                    OnPropertyChanged("TorqueSetpoint");
                    OnPropertyChanged("TorquePercent");
                }
            }
        }
        public float TorqueOvertight
        {
            get { return _torqueOvertight; }
            set
            {
                if (_torqueOvertight != value)
                {
                    _torqueOvertight = value;
                    OnPropertyChanged("TorqueOvertight");
                }
            }
        }
        public float ToolFactor
        {
            get { return _toolFactor; }
            set
            {
                if (_toolFactor != value)
                {
                    _toolFactor = value;
                    OnPropertyChanged("ToolFactor");
                }
            }
        }
        public float Torque
        {
            get { return _torque; }
            set
            {
                if (_torque != value)
                {
                    _torque = value;
                    OnPropertyChanged("Torque");
                    OnPropertyChanged("TorqueRounded");
                    OnPropertyChanged("TorquePercent");
                }
            }
        }
        public float TorqueRounded => (float)Math.Round(Torque, settings.TorqueRounding);
        /// <summary>
        /// Float division: with a TorqueSetpoint of 0 this yields Infinity, or NaN when Torque is
        /// also 0, instead of throwing. Example: torque 90 against setpoint 120 gives 75.
        /// </summary>
        public float TorquePercent => Torque / TorqueSetpoint * 100;
        public DateTime LastRecordDataTime
        {
            get { return _lastRecordDateTime; }
            set
            {
                if (_lastRecordDateTime != value)
                {
                    _lastRecordDateTime = value;
                    OnPropertyChanged("LastRecordDataTime");
                }
            }
        }

        #endregion

        /// <summary>
        /// Starts the polling loop without awaiting it, so the constructor returns at once; the
        /// loop has no exit of its own.
        /// </summary>
        public DmsDB(MainData mainData, LngDictionary dictionary, Settings settings)
        {
            this.mainData = mainData;
            db = new DB(mainData);
            this.dictionary = dictionary;
            this.settings = settings;

            Task.Run(() => ReadDbTask());
        }

        private async Task ReadDbTask()
        {
            await Task.Run(async () =>
            {
                int previousSecond = -1;
                while (true)
                {
                    // lastId and the channel list are reset on each pass of the outer loop, so a
                    // newly found job is read from id 0 with its own channels.
                    int lastId = 0;
                    List<ChannelViewType> allChanels = new List<ChannelViewType>();
                    if (Job == null)
                    {
                        lastId = 0;
                        JobType jobType = ReadLastJobData();
                        // A job without a start time is treated as not found and retried after the
                        // 1 s wait below.
                        if (jobType != null && jobType.startJob != new DateTime())
                        {
                            Job = jobType;
                            allChanels = GetChannelList(mainData, db, Job);

                            // Fixed positions in the flattened list: index 0 is pressure, 1 the
                            // tightening flag, 2 the torque setpoint, 3 the overtight limit and 4
                            // the tool factor, all on the first unit, which ReadLastJobData
                            // requires to have at least five channels.
                            TighteningChannel = allChanels[1];
                            TorqueSetpointChannel = allChanels[2];
                            TorqueOvertightChannel = allChanels[3];
                            ToolFactorChannel = allChanels[4];
                            JobRunning = true;
                            JobStarted?.Invoke(this);
                        }
                    }

                    float maxPressure = 0;

                    while (Job != null)
                    {
                        // lastId moves to the highest id returned, so each read asks for lines
                        // after the last one seen; when nothing new arrives the properties keep
                        // their values.
                        if (ReadData(lastId, allChanels, out List<float> singleData, out DateTime dateTime, out int theHighestId))
                        {
                            lastId = theHighestId;
                            Pressure = singleData[0];
                            // Tightening starts when pressure exceeds ZeroPressure and reaches a
                            // new peak, and ends when it falls below the peak times
                            // TighteningDetectionFactor. With ZeroPressure 5 and a factor of 0.9,
                            // a peak of 100 followed by 89 ends it; a later 95 does not restart
                            // it, since it does not exceed 100, until pressure drops to 5 or
                            // below, resetting the peak, and rises again.
                            if (Pressure > settings.ZeroPressure && Pressure > maxPressure)
                            {
                                Tightening = true;
                                maxPressure = Pressure;
                            }

                            if (Pressure > settings.ZeroPressure && Pressure < maxPressure * settings.TighteningDetectionFactor) Tightening = false;
                            if (Pressure <= settings.ZeroPressure) maxPressure = 0;

                            // Channel 1 holds the tightening flag as stored; it is rewritten only
                            // when it differs from the computed state, so an unchanged state sends
                            // nothing.
                            bool tighteningResult = singleData[1] == 1;
                            if (Tightening != tighteningResult) SetValue(TighteningChannel, Tightening ? 1 : 0);

                            TorqueSetpoint = singleData[2];
                            TorqueOvertight = singleData[3];
                            ToolFactor = singleData[4];
                            // Index 5 is taken as torque; with exactly five channels on the first
                            // unit this is the first channel of the second unit.
                            Torque = singleData[5];
                            
                            LastRecordDataTime = dateTime;
                            NewData?.Invoke(dateTime, singleData[5]);
                        }

                        // The job name is refreshed once on each wall-clock second divisible by 5;
                        // previousSecond stops repeats when several polls fall in the same second.
                        // Job is copied to a local so a concurrent ClearJob cannot null it between
                        // the check and the use.
                        int currentSecond = DateTime.Now.Second;
                        if ((previousSecond != currentSecond) && currentSecond % 5 == 0)
                        {
                            var job = Job;
                            var jobInfo = job != null ? db.ReadJobInfo(job.identifier) : null;
                            if (jobInfo != null) job.name = jobInfo.name;
                        }
                        previousSecond = currentSecond;

                        // The poll period is read from settings.DBReadingPeriodMs on every pass.
                        await Task.Delay(TimeSpan.FromMilliseconds(settings.DBReadingPeriodMs));
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(1000));
                }
            });
        }
        /// <summary>
        /// Ends the inner read loop at its next check; the outer loop then waits 1 s and searches
        /// again, and can pick the same job up if it is still unstopped.
        /// </summary>
        public void ClearJob()
        {
            Job = null;
            JobRunning = false;
        }
        /// <summary>
        /// Thin wrapper over DB.ReadDataLineAllChannels that drops one of its out values; data,
        /// dateTime and theHighestId come straight from that call.
        /// </summary>
        public bool ReadData(int lastId, List<ChannelViewType> allChannels, out List<float> data, out DateTime dateTime, out int theHighestId)
        {
            if (db.ReadDataLineAllChannels(lastId, allChannels, false, out data, out dateTime, out int dummy1, out theHighestId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flattens all units' channels into one list in unit order, then channel order; orderIndex
        /// restarts at 0 for each unit, so it is a position within the unit, not within the
        /// returned list. Every entry carries the job's identifier, name and role plus the unit and
        /// channel fields.
        /// </summary>
        public List<ChannelViewType> GetChannelList(MainData mainData, DB db, JobType job)
        {
            List<ChannelViewType> myAllChannels = new List<ChannelViewType>();

            DatabaseType databasetpe = new DatabaseType();
            databasetpe.ip = mainData.myIp;
            databasetpe.port = mainData.SQLServerName;

            foreach (UnitType u in job.unitList)
            {
                int ii = 0;
                foreach (ChannelType ch in u.channelList)
                {
                    ChannelViewType c = new ChannelViewType
                    {
                        yAxisId = ch.AxisId,
                        orderIndex = ii++,
                        serverIp = databasetpe.ip,
                        serverPort = databasetpe.port,
                        serverRoleInSystem = job.roleInSystem,
                        jobName = job.name,
                        identifier = job.identifier,
                        unitConnection = u.connection,
                        unitName = u.name,
                        unitNameUser = u.nameUser,
                        channelName = ch.name,
                        channelUnitName = ch.unit,
                        channelNameUser = ch.nameUser,
                        channelUnitNameUser = ch.unitUser,
                        A0 = ch.A0,
                        B0 = ch.B0,
                        A1 = ch.A1,
                        B1 = ch.B1,
                        Parameters = ch.Parameters,
                    };
                    myAllChannels.Add(c);
                }
            }
            return myAllChannels;
        }

        /// <summary>
        /// Returns the newest job only if it has no stop time, exactly two units with the first
        /// named settings.FlangeTorqueUnitName, at least five channels on the first unit and at
        /// least one on the second; any other case, or any exception from the DB calls, gives null
        /// so the poll loop simply retries.
        /// </summary>
        public JobType ReadLastJobData()
        {
            try
            {
                JobType jobInfo;
                jobInfo = db.ReadLastJob();
                if (jobInfo.stopJob == default(DateTime))
                {
                    jobInfo.unitList = db.ReadUnitList(jobInfo.identifier, dictionary);
                    if (jobInfo.unitList.Count == 2 && jobInfo.unitList[0].name == settings.FlangeTorqueUnitName)
                    {
                        jobInfo.unitList[0].channelList = db.ReadChannelList(jobInfo.identifier, jobInfo.unitList[0].connection, dictionary);
                        jobInfo.unitList[1].channelList = db.ReadChannelList(jobInfo.identifier, jobInfo.unitList[1].connection, dictionary);

                        if (jobInfo.unitList[0].channelList.Count >= 5 && jobInfo.unitList[1].channelList.Count >= 1)
                            return jobInfo;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public void AddOrChangeEvent()
        {
        }

        /// <summary>
        /// Each call bumps the request counter and starts a retry loop that writes newValue every
        /// 500 ms plus SetValue's own 100 ms until the polled ToolFactor matches to two decimals or
        /// a newer call takes over. Example: calling with 1.25 then 1.30 makes the first loop see
        /// counter 2 against its 1 and stop.
        /// </summary>
        public void SetToolFactor(double newValue)
        {
            if (ToolFactorChannel == null) return;

            int request = Interlocked.Increment(ref _toolFactorRequest);
            Task.Run(() =>
            {
                // ToolFactor is updated only by the poll loop, so this ends only after a new data
                // line reflects the written value.
                while (request == Volatile.Read(ref _toolFactorRequest) && Math.Round(ToolFactor, 2) != Math.Round(newValue, 2))
                {
                    Debug.WriteLine($"SetToolFactor {newValue}");
                    SetValue(ToolFactorChannel, (float)newValue);

                    Task.Delay(500).Wait();
                }
            });
        }

        /// <summary>
        /// Same retry scheme as SetToolFactor, checked against TorqueSetpoint with its own counter.
        /// </summary>
        public void SetTorqueSetpoint(float newValue)
        {
            if (TorqueSetpointChannel == null) return;
            int request = Interlocked.Increment(ref _torqueSetpointRequest);
            Task.Run(() =>
            {
                while (request == Volatile.Read(ref _torqueSetpointRequest) && Math.Round(TorqueSetpoint, 2) != Math.Round(newValue, 2))
                {
                    Debug.WriteLine($"SetTorqueSetpoint {newValue}");
                    SetValue(TorqueSetpointChannel, newValue);

                    Task.Delay(500).Wait();
                }
            });
        }

        /// <summary>
        /// Same retry scheme as SetToolFactor, checked against TorqueOvertight with its own
        /// counter.
        /// </summary>
        public void SetTorqueOvertight(float newValue)
        {
            if (TorqueOvertightChannel == null) return;

            int request = Interlocked.Increment(ref _torqueOvertightRequest);
            Task.Run(() =>
            {
                while (request == Volatile.Read(ref _torqueOvertightRequest) && Math.Round(TorqueOvertight, 2) != Math.Round(newValue, 2))
                {
                    Debug.WriteLine($"SetTorqueOvertight {newValue}");
                    SetValue(TorqueOvertightChannel, newValue);

                    Task.Delay(500).Wait();
                }
            });
        }

        /// <summary>
        /// Sends one set-value message per running process named Globals.serverProcessName, passing
        /// each process id to NamedPipes.Send, then blocks the calling thread for 100 ms; with no
        /// such process nothing is sent but the wait still happens.
        /// </summary>
        public void SetValue(ChannelViewType channel, float newValue) //channel unit connection, channel name, new value
        {
            NamedPipes np = new NamedPipes();

            Process[] dmsprocess = Process.GetProcessesByName(Globals.serverProcessName);
            foreach (var d in dmsprocess)
            {
                // The message joins the NP_SET_VALUE prefix, unit connection, channel name and
                // value with ";;;", and commas become dots so a culture with comma decimals still
                // sends 12.5 rather than 12,5.
                np.Send(Constants.NP_SET_VALUE + channel.unitConnection + $";;;" + channel.channelName + ";;;" + newValue.ToString().Replace(",", "."), d.Id.ToString(), 300);
            }
            Task.Delay(100).Wait();
        }
    }
}
