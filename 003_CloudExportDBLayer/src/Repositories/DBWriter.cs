/*
 * Writes jobs, units, channels, channel samples, logs, GPS points and job properties to a MySQL or
 * SQLite database, and keeps that database within a configured size. Two endless background loops
 * share state under dbMonitorLockObject. RunDBMonitorAsync measures the database size every 10
 * seconds and sets warning and error flags, raising events when they change. RunDataRemovalAsync
 * marks old jobs for deletion, deletes marked jobs in batches and trims old GPS data, setting
 * IsReady after its first pass so WaitForDBAsync can return. WriteLock, the manual lock combined
 * with the free-space error flag, blocks data writes, while maintenance updates pass false and are
 * stopped only by the manual lock.
 */
using CloudExport.Common;
using CloudExport.Common.Extensions;
using CloudExport.Common.Models;
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Models;
using CloudExport.DBLayer.Repositories.Interfaces;
using Dapper;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace CloudExport.DBLayer.Repositories
{
	/// <summary>
	/// DB with Job entities
	/// </summary>
	public partial class DBWriter : Repository, IDBWriter
	{
		/// <summary>
		/// Handlers receive the usage in percent rounded to one decimal, for example 91.3. The
		/// monitor raises each event when its flag flips in either direction.
		/// </summary>
		public delegate void FreeSpaceStateChangedEvent(double dbUsedSizeInPercent);
		public event FreeSpaceStateChangedEvent? FreeSpaceWarningStateChanged;
		public event FreeSpaceStateChangedEvent? FreeSpaceErrorStateChanged;

		public delegate void JobRemovingEvent(int jobId);
		/// <summary>
		/// Raised with the job id just before RemoveJobByIdAsync runs for each job found in the
		/// deletion queue.
		/// </summary>
		public event JobRemovingEvent? JobRemoving;

		private readonly string _connectionString;

		/// <summary>
		/// Compared against usage as a fraction of MaxDbSizeBytes, not as a percent; the float
		/// literals are widened to double.
		/// </summary>
		private static double DB_SIZE_WARNING_LEVEL = 0.9f; // 90%
		private static double DB_SIZE_ERROR_LEVEL = 0.98f; // 98%

		private object manualWriteLockObject = new();
		/// <summary>
		/// Write lock can be enabled by user
		/// </summary>
		private bool _manualWriteLock = false;                           
		/// <summary>
		/// Guarded by its own lock object, separate from the monitor lock. It is read by
		/// WriteAsync, by RemoveGPSDataOlderThanWithLimitAsync and through WriteLock.
		/// </summary>
		public bool ManualWriteLock
		{
			get
			{
				lock (manualWriteLockObject)
				{
					return _manualWriteLock;
				}
			}
			set
			{
				lock (manualWriteLockObject)
				{
					_manualWriteLock = value;
				}
			}
		}

		/// <summary>
		/// Write lock can be enabled if allocated DB size is exceeded
		/// </summary>
		public bool WriteLock => ManualWriteLock || FreeSpaceErrorActive;


		private object dbMonitorLockObject = new();
		/// <summary>
		/// True after the last size query returned a value, or after ConnectAsync opened a
		/// connection.
		/// </summary>
		private bool _isRunning = false;

		public bool IsRunning
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _isRunning;
				}
			}
		}

		/// <summary>
		/// Set once by RunDataRemovalAsync and never reset; WaitForDBAsync polls it every second.
		/// </summary>
		private bool _isReady = false;

		public bool IsReady
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _isReady;
				}
			}
		}


		/// <summary>
		/// Stays -1 until the first successful size measurement.
		/// </summary>
		private long _currentDbSizeBytes = -1;

		/// <summary>
		/// A value of -1 or 0 means no limit is known, and the monitor then skips all usage
		/// evaluation and events.
		/// </summary>
		private double _maxDbSizeBytesMB = -1;

		private bool _freeSpaceWarningActive = false;
		/// <summary>
		/// DB usage has exceeded warning level
		/// </summary>
		public bool FreeSpaceWarningActive
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _freeSpaceWarningActive;
				}
			}
			// The setter takes no lock; the monitor assigns this property only while it already
			// holds dbMonitorLockObject.
			private set
			{
				_freeSpaceWarningActive = value;
			}
		}

		private bool _freeSpaceErrorActive = false;
		/// <summary>
		/// DB usage has exceeded error level
		/// </summary>
		public bool FreeSpaceErrorActive
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _freeSpaceErrorActive;
				}
			}
			private set
			{
				_freeSpaceErrorActive = value;
			}
		}

		/// <summary>
		/// The flag values from the previous monitor pass, so that events and log entries fire only
		/// on transitions.
		/// </summary>
		private bool previousFreeSpaceWarningActive = false;
		private bool previousFreeSpaceErrorActive = false;


		public double MaxDbSizeBytesMB
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _maxDbSizeBytesMB;
				}
			}
			set
			{
				lock (dbMonitorLockObject)
				{
					_maxDbSizeBytesMB = value;
				}
			}
		}

		/// <summary>
		/// MB here means 10^6 bytes, so a setting of 1000 gives 1e9 bytes.
		/// </summary>
		public double MaxDbSizeBytes => MaxDbSizeBytesMB * 1e6;


		public long CurrentDBSizeBytes
		{
			get
			{
				lock (dbMonitorLockObject)
				{
					return _currentDbSizeBytes;
				}
			}
			private set
			{
				_currentDbSizeBytes = value;
			}
		}

		/// <summary>
		/// Integer division by 1024 twice, so 5,242,880 bytes gives 5.
		/// </summary>
		public long CurrentDBSizeBytesMB => CurrentDBSizeBytes / 1024 / 1024;


		private DbInfoRepository dbInfoRepository;
		private JobRepository jobRepository;
		private UnitRepository unitRepository;
		private ChannelDataRepository channelDataRepository;

		/// <summary>
		/// Both engine variants return the new auto-increment id in the same round trip, and
		/// QueryFirstOrDefaultAsync&lt;int&gt; reads it back.
		/// </summary>
		private const string INSERT_JOB_MYSQL =
			@"
			INSERT INTO jobs (JobId, Name, StartTime, JobType, DeletingState)
			VALUES (@JobId, @Name, @StartTime, @JobType, @DeletingState);
			SELECT LAST_INSERT_ID();";

		private const string INSERT_JOB_SQLITE =
			@"
			INSERT INTO jobs (JobId, Name, StartTime, JobType, DeletingState)
			VALUES (@JobId, @Name, @StartTime, @JobType, @DeletingState);
			SELECT last_insert_rowid();";

		/// <summary>
		/// Any DbType other than MySQL or SQLite throws NotImplementedException when the property
		/// is read, not at construction.
		/// </summary>
		private string GetInsertJobQuery => DbType switch
		{
			DatabaseTypes.MySQL => INSERT_JOB_MYSQL,
			DatabaseTypes.SQLite => INSERT_JOB_SQLITE,
			_ => throw new NotImplementedException(),
		};

		private const string UPDATE_JOB =
			@"UPDATE jobs SET
            Name = @Name,
            StartTime = @StartTime,
            StopTime = @StopTime,
            SizeBytes = @SizeBytes,
            JobType = @JobType,
            DeletingState = @DeletingState
            WHERE Id = @Id";

		private const string UPDATE_JOB_SIZE =
			@"UPDATE jobs SET
            SizeBytes = @SizeBytes
            WHERE Id = @Id";

		private const string UPDATE_JOB_NAME =
			@"UPDATE jobs SET
            Name = @Name
            WHERE Id = @Id";

		/// <summary>
		/// {0} is filled with the integer id through string.Format rather than bound as a
		/// parameter. MarkJobAsToDeleteAsync sets state 1; MarkJobAsDeletedAsync sets state 2 after
		/// the job's data is gone.
		/// </summary>
		private const string MARK_JOB_AS_TO_DELETE =
			@"UPDATE jobs SET
            DeletingState = 1
            WHERE Id = {0}";

		private const string MARK_JOB_AS_DELETED =
			@"UPDATE jobs SET
            DeletingState = 2
            WHERE Id = {0}";


		private const string INSERT_UNIT_MYSQL =
			@"
			INSERT INTO units (JobId, Connection, Name, UId)
			VALUES (@JobId, @Connection, @Name, @UId);
			SELECT LAST_INSERT_ID();";

		private const string INSERT_UNIT_SQLITE =
			@"
			INSERT INTO units (JobId, Connection, Name, UId)
			VALUES (@JobId, @Connection, @Name, @UId);
			SELECT last_insert_rowid();";

		private string GetInsertUnitQuery => DbType switch
		{
			DatabaseTypes.MySQL => INSERT_UNIT_MYSQL,
			DatabaseTypes.SQLite => INSERT_UNIT_SQLITE,
			_ => throw new NotImplementedException(),
		};


		private const string INSERT_CHANNEL =
			"INSERT INTO channels (ChannelUId, UnitId, Name, Unit, ExportToCloud, RSP) " +
            "VALUES (@ChannelUId, @UnitId, @Name, @Unit, @ExportToCloud, @RSP)";

		private const string INSERT_CHANNEL_MYSQL =
			@"
			INSERT INTO channels (ChannelUId, UnitId, Name, Unit, ExportToCloud, RSP)
			VALUES (@ChannelUId, @UnitId, @Name, @Unit, @ExportToCloud, @RSP);
			SELECT LAST_INSERT_ID();";

		private const string INSERT_CHANNEL_SQLITE =
			@"
			INSERT INTO channels (ChannelUId, UnitId, Name, Unit, ExportToCloud, RSP)
			VALUES (@ChannelUId, @UnitId, @Name, @Unit, @ExportToCloud, @RSP);
			SELECT last_insert_rowid();";

		private string GetInsertChannelQuery => DbType switch
		{
			DatabaseTypes.MySQL => INSERT_CHANNEL_MYSQL,
			DatabaseTypes.SQLite => INSERT_CHANNEL_SQLITE,
			_ => throw new NotImplementedException(),
		};


		private const string INSERT_CHANNEL_DATA =
			"INSERT INTO channeldata (ChannelId, Timestamp, Value) " +
            "VALUES (@ChannelId, @Timestamp, @Value)";

		private const string INSERT_LOG =
			"INSERT INTO logdata (Timestamp, MessageId, LogLevel, Source, MessageText, Exception) " +
            "VALUES (@Timestamp, @MessageId, @LogLevel, @Source, @MessageText, @Exception)";

		private const string INSERT_GPS_DATA =
			"INSERT INTO gpsdata (Timestamp, Latitude, Longitude) " +
            "VALUES (@Timestamp, @Latitude, @Longitude)";

		/// <summary>
		/// MySQL accepts DELETE ... LIMIT directly; {0} is the batch size.
		/// </summary>
		private const string REMOVE_GPS_DATA_OLDER_THAN_MYSQL = "DELETE FROM gpsdata WHERE Timestamp < @dateTime LIMIT {0}";
		/// <summary>
		/// SQLite deletes up to the largest timestamp among the oldest {0} matching rows. Rows that
		/// share that boundary timestamp are all removed, so a batch can exceed the limit.
		/// </summary>
		private const string REMOVE_GPS_DATA_OLDER_THAN_SQLITE = @"DELETE FROM gpsdata WHERE Timestamp < @dateTime AND Timestamp <= (
	            SELECT MAX(Timestamp) AS MaxTimestamp
                    FROM (
                    SELECT Timestamp
                    FROM gpsdata  
                    WHERE Timestamp < @dateTime
                    ORDER BY Timestamp
                    LIMIT {0} )
                );";
		/// <summary>
		/// {0} is a comma-separated channel id list and {1} the batch size; the SQLite variant
		/// below bounds batches with the same timestamp technique.
		/// </summary>
		private const string REMOVE_CHANNEL_DATA_MYSQL = "DELETE FROM channeldata WHERE ChannelId IN ({0}) LIMIT {1}"; // {(string)ids}, {limit}
		private const string REMOVE_CHANNEL_DATA_SQLITE = @"DELETE FROM channeldata WHERE ChannelId IN ({0}) AND Timestamp <= (
                SELECT MAX(Timestamp) AS MaxTimestamp
                FROM (
                    SELECT Timestamp
                    FROM channeldata
                    WHERE ChannelId IN ({0})
                    ORDER BY Timestamp
                    LIMIT {1})
            );"; // {(string)ids}, {limit}

		private const string REMOVE_UNITS_BY_JOB_ID = "DELETE FROM units where JobId = {0}";

		/// <summary>
		/// On a duplicate key, every column except JobId and Name is overwritten. Key is backquoted
		/// because it is a reserved word in MySQL.
		/// </summary>
		private const string UPSERT_JOB_PROPERTY_MYSQL = @"INSERT INTO jobproperties (JobId, Name, Value, `Key`, Internal, IsDeleted, ModificationDateTime)
			  VALUES (@JobId, @Name, @Value, @Key, @Internal, @IsDeleted, @ModificationDateTime)
			  ON DUPLICATE KEY UPDATE
				Value = VALUES(Value),
				`Key` = VALUES(`Key`),
				Internal = VALUES(Internal),
				IsDeleted = VALUES(IsDeleted),
				ModificationDateTime = VALUES(ModificationDateTime);";

		/// <summary>
		/// ON CONFLICT(JobId, Name) works only if a unique index or constraint exists on exactly
		/// those two columns.
		/// </summary>
		private const string UPSERT_JOB_PROPERTY_SQLITE = @"INSERT INTO jobproperties (JobId, Name, Value, Key, Internal, IsDeleted, ModificationDateTime)
			  VALUES (@JobId, @Name, @Value, @Key, @Internal, @IsDeleted, @ModificationDateTime)
			  ON CONFLICT(JobId, Name) DO UPDATE SET
				Value = excluded.Value,
				Key = excluded.Key,
				Internal = excluded.Internal,
				IsDeleted = excluded.IsDeleted,
				ModificationDateTime = excluded.ModificationDateTime;";

		/// <summary>
		/// Removal by id is a soft delete that sets IsDeleted with a timestamp; removal by job id
		/// deletes the rows outright.
		/// </summary>
		private const string REMOVE_JOBPROPERTY_BY_ID = "UPDATE jobproperties SET IsDeleted = 1, ModificationDateTime = @ModificationDateTime WHERE Id = @Id";
		private const string REMOVE_JOBPROPERTY_BY_JOB_ID = "DELETE FROM jobproperties WHERE JobId = {0}";

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();


		/// <summary>
		/// The helper repositories used for reads are built from the same connection string and
		/// open their own connections.
		/// </summary>
		public DBWriter(string connectionString) : base(connectionString)
		{
			this._connectionString = connectionString;
			dbInfoRepository = new DbInfoRepository(connectionString);
			jobRepository = new JobRepository(connectionString);
			unitRepository = new UnitRepository(connectionString);
			channelDataRepository = new ChannelDataRepository(connectionString);
		}

		/// <summary>
		/// DB monitor task
		/// </summary>
		/// <param name="configs"></param>
		/// <returns></returns>
		public async Task RunDBMonitorAsync(Configs configs)
        {
			await RunDBMonitorAsync(configs.HardwareConfig);
		}

		/// <summary>
		/// A null config leaves the limit at -1, so only the size and IsRunning are tracked.
		/// </summary>
		public async Task RunDBMonitorAsync(HardwareConfig hardwareConfig)
		{
			if(hardwareConfig == null)
				logger.Warn("RunDBMonitorAsync: Cannot set max DB size due to missing HardwareConfig");
			else
				MaxDbSizeBytesMB = hardwareConfig.MaxDBSizeMB;                  // DB allocated size set in configuration

			bool init = true;

			while (true)
			{
				// Awaited outside the lock, because await is not allowed inside a lock block.
				var currentDbSize = await this.dbInfoRepository.GetDbSizeBytesAsync();  // Actual DB size

				lock (dbMonitorLockObject)
				{
					// When the measurement fails, the previous size (or -1) is kept and usage is
					// still computed from it.
					if (currentDbSize.HasValue)
					{
						_isRunning = true;

						CurrentDBSizeBytes = currentDbSize.Value;
					}
					else
						_isRunning = false;


					if (MaxDbSizeBytesMB > 0)
					{
						// A long divided by a double gives a fraction. For example, 950,000,000 /
						// 1e9 = 0.95, which exceeds 0.9 but not 0.98 and so selects the warning
						// branch.
						double usage = CurrentDBSizeBytes / MaxDbSizeBytes;
						var usagePercent = Math.Round(usage * 100, 1);

						if (init)	// After first DB usage measurement
						{
							logger.Info($"DB size limit [MB]: {MaxDbSizeBytesMB}, used: {usagePercent}%. Current size [MB]: {CurrentDBSizeBytesMB}");
							init = false;
						}

						// Above the error level only the error flag is set; the warning flag keeps
						// whatever value it had.
						if (usage > DB_SIZE_ERROR_LEVEL)
						{
							FreeSpaceErrorActive = true;
						}
						else if (usage > DB_SIZE_WARNING_LEVEL)
						{
							FreeSpaceErrorActive = false;
							FreeSpaceWarningActive = true;
						}
						else
						{
							FreeSpaceErrorActive = false;
							FreeSpaceWarningActive = false;
						}

						if(previousFreeSpaceErrorActive != FreeSpaceErrorActive)
						{
							if (FreeSpaceErrorActive)
							{
								var message = $"DB size limit [MB]: {MaxDbSizeBytesMB}, used: {usagePercent}%";
								// forceWriting is true while usage is below 99.9%, so this entry
								// bypasses the lock that was just enabled. At 0.985 the entry is
								// forced; at 0.9995 it honours WriteLock and is dropped.
								this.WriteLog(new LogEntry(LogEntry.MessageIds.DBSpace, LogEntry.LogLevels.Error, LogEntry.LogSources.DB, message), usage < 0.999);
							}

							FreeSpaceErrorStateChanged?.Invoke(usagePercent);
						}
						previousFreeSpaceErrorActive = FreeSpaceErrorActive;



						if (previousFreeSpaceWarningActive != FreeSpaceWarningActive)
						{
							if (FreeSpaceWarningActive)
							{
								var message = $"DB size limit [MB]: {MaxDbSizeBytesMB}, used: {usagePercent}%";
								this.WriteLog(new LogEntry(LogEntry.MessageIds.DBSpace, LogEntry.LogLevels.Warning, LogEntry.LogSources.DB, message), usage < 0.999);
							}

							FreeSpaceWarningStateChanged?.Invoke(usagePercent);
						}
						previousFreeSpaceWarningActive = FreeSpaceWarningActive;
					}
				}

				// Polls every 10 seconds and never exits, so the returned task does not complete.
				await Task.Delay(TimeSpan.FromSeconds(10));
			}
		}

		/// <summary>
		/// Data removal task
		/// </summary>
		/// <param name="configs"></param>
		/// <returns></returns>
		public async Task RunDataRemovalAsync(Configs configs)
		{
			await RunDataRemovalAsync(configs.AppConfig);
		}

		/// <summary>
		/// Clear old data
		/// </summary>
		/// <returns></returns>
		public async Task RunDataRemovalAsync(AppConfig? appConfig)
		{
			// A null config returns at once, so _isReady stays false and WaitForDBAsync keeps
			// waiting.
			if (appConfig == null)
				return;

			logger.Info($"Data removal process started");

			DateTime previousDateTime = new();
			
			while (true)
			{
				// The daily steps run on any pass where the UTC day of month differs from the one
				// seen 10 seconds earlier.
				bool nextDay = previousDateTime.Day != DateTime.UtcNow.Day;
				previousDateTime = DateTime.UtcNow;

				if (nextDay == true)     // Check on first start and for day changing
				{
					// Add jobs to deleting queue

					if (appConfig.JobSettings.AutoDeletingOldJobs)
					{
						// With RemoveJobsOlderThanDays = 30, jobs older than the current UTC time
						// minus 30 days are queued.
						var dateTime = DateTime.UtcNow.AddDays(-appConfig.JobSettings.RemoveJobsOlderThanDays);

						var oldJobs = await jobRepository.ReadJobListOlderThan(dateTime);

						if (oldJobs != null)
						{
							logger.Info($"Getting jobs older than {appConfig.JobSettings.RemoveJobsOlderThanDays} days. Found {oldJobs.Count()} jobs.");

							if (oldJobs.Count() > 0)
							{
								foreach (var job in oldJobs)
								{
									if (job != null)
									{
										// Mark to delete if older than `RemoveJobsOlderThanDays`

										await MarkJobAsToDeleteAsync(job);
										logger.Info($"Add job {job.Id}/{job.Name} to removal queue");
									}
								}
							}
						}
					}
				}

				// Set after the first marking step and before any deletion, so WaitForDBAsync
				// returns while queued jobs may still be removed below.
				_isReady = true;

				// Select job list to remove

				var jobsToDelete = await jobRepository.ReadJobListToDelete();

				if (jobsToDelete != null && jobsToDelete.Count() > 0)
				{
					// The ids are collected only for the log line.
					var ids = jobsToDelete.Select(job => job.Id).ToList();
					logger.Info($"Found {jobsToDelete.Count()} job(s) to delete, id(s): {string.Join(", ", ids)}");
					foreach (var job in jobsToDelete)
					{
						if (job != null)
						{
							// Raised before removal starts, so subscribers are notified while the
							// job's data still exists.
							JobRemoving?.Invoke(job.Id);

							// The result is ignored; the loop continues with the next job either
							// way.
							await RemoveJobByIdAsync(job);
						}
					}
				}


				if (nextDay == true)     // Check on first start and for day changing
				{
					// Remove old GPS data

					if (appConfig.GPSSettings.AutoDeletingOldData)
					{
						logger.Info($"Removing GPS data older than {appConfig.GPSSettings.RemoveDataOlderThanDays} days");

						var dateTime = DateTime.UtcNow.AddDays(-appConfig.GPSSettings.RemoveDataOlderThanDays);

						// The GPS trim runs to completion, in batches, before the 10-second wait
						// begins.
						await RemoveGPSDataOlderThanWithLimitAsync(dateTime);
					}
				}


				await Task.Delay(TimeSpan.FromSeconds(10));
			}
		}

		/// <summary>
		/// Wait for DB connection
		/// </summary>
		/// <returns></returns>
		public async Task ConnectAsync()
		{
			// Retries every second until a connection opens, and still waits one more second after
			// success before returning.
			while (_isRunning == false)
			{
				// Connecting

				try
				{
					await using (var connection = new DBConnection(DbType, _connectionString))
					{
						await connection.OpenAsync();
						await connection.CloseAsync();

						lock (dbMonitorLockObject)
						{
							_isRunning = true;
						}
					}
				}
				catch (Exception ex)
				{
					
					logger.Warn("Cannot connect to DB");

					lock (dbMonitorLockObject)
					{
						_isRunning = false;
					}
				}

				await Task.Delay(1000);
			}
		}

		/// <summary>
		/// Create new job
		/// </summary>
		/// <param name="job"></param>
		/// <returns>true if successful</returns>
		public async Task<bool> CreateNewJobAsync(Job job)
		{
			try
			{
				// The lock is checked before connecting and again before every insert, so a lock
				// raised mid-creation rolls back the whole job.
				if (WriteLock)
				{
					logger.Error($"DB.CreateNewJobAsync error. WriteLock enabled");
					return false;
				}

				await using (var connection = new DBConnection(DbType, _connectionString))
				{
					await connection.OpenAsync();

					using (var transaction = connection.BeginTransaction("CreateNewJobAsync"))
					{
                        try
                        {
							if (WriteLock)
							{
								logger.Error($"DB.CreateNewJobAsync. WriteLock enabled. Rollback transaction");
								transaction.Rollback();
								return false;
							}

							// Create new job

							job.Id = await connection.QueryFirstOrDefaultAsync<int>(GetInsertJobQuery, job, transaction);

							// Add Units to job

							for (int u = 0; u < job.Units.Count; u++)
							{
								if (WriteLock)
								{
									logger.Error($"DB.CreateNewJobAsync. WriteLock enabled. Rollback transaction");
									transaction.Rollback();
									return false;
								}

								var unit = job.Units[u];

								// The unit takes the job id just returned by the insert, which is
								// why the job must be inserted before its units.
								unit.JobId = job.Id;

								// Create new unit

								unit.Id = await connection.QueryFirstOrDefaultAsync<int>(GetInsertUnitQuery, unit, transaction);

								// Add channels to unit

								for (int c = 0; c < unit.Channels.Count; c++)
								{
									if (WriteLock)
									{
										logger.Error($"DB.CreateNewJobAsync. WriteLock enabled. Rollback transaction");
										transaction.Rollback();
										return false;
									}

									var channel = unit.Channels[c];

									// The channel takes the unit id from the preceding insert, so
									// channels are written only after their unit.
									channel.UnitId = unit.Id;

									// Create new channel

									channel.Id = await connection.QueryFirstOrDefaultAsync<int>(GetInsertChannelQuery, channel, transaction);
								}
							}

							// Commits only after every unit and channel has been inserted; any
							// exception rolls everything back.
							transaction.Commit();

							return true;
						}
						catch (Exception ex)
						{
                            logger.Error(ex, $"DB.CreateNewJobAsync. Rollback transaction");
							transaction.Rollback();
							return false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"DB.CreateNewJobAsync error. Cannot connect");
				return false;
			}

		}

		/// <summary>
		/// Add units to job
		/// </summary>
		/// <param name="job"></param>
		/// <returns>true if successful</returns>
		public async Task<bool> AddUnitsToJobAsync(Job job)
		{
			try
			{
				if (WriteLock)
				{
					logger.Error($"DB.UpdateJobUnitsAsync error. WriteLock enabled");
					return false;
				}

				await using (var connection = new DBConnection(DbType, _connectionString))
				{
					await connection.OpenAsync();

					// Read units

					var unitListInDb = (await unitRepository.ReadUnitList(job.Id))?.ToList();


					// Update in transaction

					using (var transaction = connection.BeginTransaction("AddUnitsToJobAsync"))
					{
						try
						{
							// Add new units to DB

							for (int u = 0; u < job.Units.Count; u++)
							{
								if (WriteLock)
								{
									logger.Error($"DB.UpdateJobUnitsAsync. WriteLock enabled. Rollback transaction");
									transaction.Rollback();
									return false;
								}

								var unit = job.Units[u];

								// Units are matched only by Connection against the list read
								// through unitRepository on a separate connection. If the DB holds
								// A and the job has A and B, only B is inserted. A null read gives
								// null == false, which is false, so nothing is inserted and the
								// commit still returns true.
								if (unitListInDb?.Exists(x => x?.Connection == unit.Connection) == false)
								{
									// Add new unit

									unit.JobId = job.Id;

									// Create new unit

									unit.Id = await connection.QueryFirstOrDefaultAsync<int>(GetInsertUnitQuery, unit, transaction);

									// Add channels to unit


									for (int c = 0; c < unit.Channels.Count; c++)
									{
										if (WriteLock)
										{
											logger.Error($"DB.UpdateJobUnitsAsync. WriteLock enabled. Rollback transaction");
											transaction.Rollback();
											return false;
										}

										var channel = unit.Channels[c];

										channel.UnitId = unit.Id;

										// Create new channel

										channel.Id = await connection.QueryFirstOrDefaultAsync<int>(GetInsertChannelQuery, channel, transaction);
									}

								}
							}

							transaction.Commit();

							return true;
						}
						catch (Exception ex)
						{
							logger.Error(ex, $"DB.UpdateJobUnitsAsync. Rollback transaction");
							transaction.Rollback();
							return false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"DB.UpdateJobUnitsAsync error. Cannot connect");
				return false;
			}
		}

		/// <summary>
		/// Update job size, name, start/stop time
		/// </summary>
		/// <param name="job"></param>
		/// <returns></returns>
		public async Task<bool> UpdateJobAsync(Job job)
		{
			// Passing writeLock false means only ManualWriteLock can block this update, not the
			// free-space error flag.
			var command = new Command(UPDATE_JOB, job);
			return await WriteAsync(command, writeLock: false);
		}

		/// <summary>
		/// Update job size during job
		/// </summary>
		/// <param name="job"></param>
		/// <returns></returns>
		public async Task<bool> UpdateJobSizeAsync(Job job)
		{
			var command = new Command(UPDATE_JOB_SIZE, job);
			return await WriteAsync(command, writeLock: false);
		}

		/// <summary>
		/// Update job name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public async Task<bool> UpdateJobNameAsync(Job name)
		{
			var command = new Command(UPDATE_JOB_NAME, name);
			return await WriteAsync(command, writeLock: false);
		}

		/// <summary>
		/// Mark job as to delete
		/// </summary>
		/// <param name="job"></param>
		/// <returns></returns>
		public async Task<bool> MarkJobAsToDeleteAsync(Job job)
		{
			return await MarkJobAsToDeleteAsync(job.Id);
		}

		/// <summary>
		/// Mark job as to delete
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<bool> MarkJobAsToDeleteAsync(int id)
		{
			// DataContext is null because the id is already formatted into the SQL text.
			var command = new Command(string.Format(MARK_JOB_AS_TO_DELETE, id), null);
			return await WriteAsync(command, writeLock: false);
		}

		/// <summary>
		/// Mark job as deleted
		/// </summary>
		/// <param name="job"></param>
		/// <returns></returns>
		public async Task<bool> MarkJobAsDeletedAsync(Job job)
		{
			return await MarkJobAsDeletedAsync(job.Id);
		}

		/// <summary>
		/// Mark job as deleted
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<bool> MarkJobAsDeletedAsync(int id)
		{
			var command = new Command(string.Format(MARK_JOB_AS_DELETED, id), null);
			return await WriteAsync(command, writeLock: false);
		}

		/// <summary>
		/// Write bulk channel data
		/// </summary>
		/// <param name="channelsData"></param>
		/// <returns></returns>
		public async Task<bool> WriteChannelsDataAsync(List<ChannelData> channelsData, Job job)
		{
			// One INSERT per sample, all executed in a single transaction by the list overload of
			// WriteAsync.
			List<Command> commands = new List<Command>();
			long size = 0;
			foreach (var channel in channelsData)
			{
				commands.Add(new Command(INSERT_CHANNEL_DATA, channel));
				// Each sample is counted as 35 bytes, so 200 samples add 7,000. The total is added
				// before writing and subtracted if the write fails, so SizeBytes grows only for
				// committed batches.
				size += 35;
			}
			job.SizeBytes += size;

			if (await WriteAsync(commands, WriteLock)) 
				return true;

			job.SizeBytes -= size;
			return false;
		}

		/// <summary>
		/// Write log to DB
		/// </summary>
		/// <param name="log"></param>
		/// <param name="forceWriting"></param>
		/// <returns></returns>
		public void WriteLog(LogEntry log, bool forceWriting = false)
		{
			// Task.Run queues the write and returns at once. The WriteAsync task is not awaited,
			// so any failure appears only in WriteAsync's own logging.
			Task.Run(() =>
			{
				Command command = new(INSERT_LOG, log);
				// Forced writes pass false, so only the manual lock can stop them.
				if (forceWriting)
					WriteAsync(command, writeLock: false);
				else
					WriteAsync(command, writeLock: WriteLock);
			});
		}

		/// <summary>
		/// Write GPS data
		/// </summary>
		/// <param name="gpsData"></param>
		/// <returns></returns>
		public async Task<bool> WriteGPSDataAsync(GPSData gpsData)
		{
			Command command = new(INSERT_GPS_DATA, gpsData);
			return await WriteAsync(command, writeLock: WriteLock);
		}

		/// <summary>
		/// Update/insert job property
		/// </summary>
		/// <param name="jobProperty"></param>
		/// <returns></returns>
		public async Task<bool> UpsertJobPropertyAsync(JobProperty jobProperty)
		{
			// Throws for any other database type before a command is built.
			var query = DbType switch
			{
				DatabaseTypes.MySQL => UPSERT_JOB_PROPERTY_MYSQL,
				DatabaseTypes.SQLite => UPSERT_JOB_PROPERTY_SQLITE,
				_ => throw new NotImplementedException(),
			};

			Command command = new (query, jobProperty);
			return await WriteAsync(command, writeLock: WriteLock);
		}

		/// <summary>
		/// Remove units linked to job
		/// </summary>
		/// <param name="jobId"></param>
		/// <returns></returns>
		public async Task<bool> RemoveUnitsByJobIdAsync(int jobId)
		{
			var removeUnits = new Command(string.Format(REMOVE_UNITS_BY_JOB_ID, jobId), null);

			var result = await WriteAsync(removeUnits, writeLock: false);

			return result;
		}

		/// <summary>
		/// Update job stop time
		/// </summary>
		/// <returns></returns>
		public async Task UpdateJobsStopTimeAsync()
		{
			try
			{
				logger.Info($"Updating jobs stop times");

				var jobs = await jobRepository.ReadAllJobsWithoutStopTime();

				if(jobs != null)
				{
					foreach (var job in jobs)
					{
						if (job != null)
						{
							// A job with recorded data gets its latest sample timestamp as its
							// stop time; a job with no data gets a stop time equal to its start
							// time.
							if (job.SizeBytes > 0)
							{
								var stopTime = await channelDataRepository.ReadMaxTimestampByJobId(job.Id);

								if (stopTime != null)
								{
									// Update stop time

									logger.Info($"Updating job stop time. Job: {job.Name}, id {job.Id}");
									job.StopTime = stopTime;

									await UpdateJobAsync(job);
								}
								else
								{
									logger.Error($"Read job stop time error. Job: {job.Name}, id {job.Id}");
								}
							}
							else
							{
								// Job was broken during start

								job.StopTime = job.StartTime;

								await UpdateJobAsync(job);
							}
						}
					}
				}

			}
			catch (Exception ex)
			{
				// An exception here ends processing of the remaining jobs in the list.
				logger.Error(ex, $"DB.UpdateJobsStopTimeAsync error");
			}
		}

		/// <summary>
		/// Remove JobPropety by id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public async Task<bool> RemoveJobPropertyByIdAsync(int id)
		{
			Command cmd = new Command(REMOVE_JOBPROPERTY_BY_ID, new { ModificationDateTime = DateTime.UtcNow.ToUnixTime(), Id = id });
			return await WriteAsync(cmd, writeLock: false);
		}

		/// <summary>
		/// Remove jobproperties linked to job
		/// </summary>
		/// <param name="jobId"></param>
		/// <returns></returns>
		public async Task<bool> RemoveJobPropertyByJobIdAsync(int jobId)
		{
			var removeProperty = new Command(string.Format(REMOVE_JOBPROPERTY_BY_JOB_ID, jobId), null);

			var result = await WriteAsync(removeProperty, writeLock: false);

			return result;
		}

		/// <summary>
		/// Remove old data
		/// </summary>
		/// <param name="job"></param>
		/// <returns>true if successful</returns>
		public async Task<bool> RemoveJobByIdAsync(Job job)
		{
			// If the channel id read returns null, the method returns false without touching the
			// job.
			var channelIds = await channelDataRepository.ReadChannelIdsByJobAndUnitIds(jobId: job.Id);

			if (channelIds != null)
			{
				try
				{
					logger.Info($"Start removing job {job.Id}/{job.Name}");

					// Ids such as 3, 7 and 12 become "3,7,12" for the IN list.
					string ids = string.Join<int>(',', channelIds);

					await using (var connection = new DBConnection(DbType, _connectionString))
					{
						await connection.OpenAsync();

						int affected = -1;

						// affected starts at -1 to enter the loop. Batches of 5000 rows repeat
						// until a pass deletes nothing, with a one-second pause after each pass,
						// including the last.
						while (affected != 0)
						{
							// An empty id list skips the data step and ends the loop; units,
							// properties and the deleted mark are still processed.
							if (channelIds.Any() == false)
							{
								logger.Warn($"Job {job.Id}/{job.Name} deleting data skipped due to empty channel id list");
								affected = 0;
							}
							else
							{
								int limit = 5000;

								var removeChannelDataQuery = DbType == DatabaseTypes.SQLite ? 
									string.Format(REMOVE_CHANNEL_DATA_SQLITE, ids, limit) : 
									string.Format(REMOVE_CHANNEL_DATA_MYSQL, ids, limit);

								affected = await connection.ExecuteAsync(removeChannelDataQuery);

								if (affected > 0) logger.Debug($"Removed {affected} records from job with id {job.Id}/{job.Name}");
							}

							await Task.Delay(TimeSpan.FromSeconds(1));
						}

						// The order is units, then properties (whose result is ignored), then the
						// deleted mark. The method returns true only if the unit removal and the
						// mark both succeed.
						if (affected == 0)
						{
							if (await RemoveUnitsByJobIdAsync(job.Id))
							{
								await RemoveJobPropertyByJobIdAsync(job.Id);

								if (await MarkJobAsDeletedAsync(job.Id))
								{
									logger.Info($"Job {job.Id}/{job.Name} has been deleted");
									return true;
								}
								else
									logger.Error($"DB. MarkJobAsDeletedAsync error. Job id {job.Id}/{job.Name}");
							}
							else
								logger.Error($"DB. RemoveUnitsByJobsIdAsync error. Job id {job.Id}/{job.Name}");
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"DB.RemoveJobByIdAsync error, job id: {job.Id}/{job.Name}");
				}
			}

			return false;
		}

		/// <summary>
		/// Checks only ManualWriteLock, so the free-space error lock does not stop this trim.
		/// </summary>
		public async Task<bool> RemoveGPSDataOlderThanWithLimitAsync(DateTime dateTime)
		{
			try
			{
				if (ManualWriteLock)
				{
					logger.Error($"DB.RemoveGPSDataOlderThanAsync error. WriteLock enabled");
					return false;
				}

				await using (var connection = new DBConnection(DbType, _connectionString))
				{
					await connection.OpenAsync();

					try
					{
						int affected = -1;

						while (affected != 0)
						{
							if (ManualWriteLock)
							{
								logger.Error($"DB.RemoveGPSDataOlderThanAsync. WriteLock enabled. Rollback transaction");
								return false;
							}

							int limit = 5000;
							
							var query = DbType == DatabaseTypes.SQLite ? 
								string.Format(REMOVE_GPS_DATA_OLDER_THAN_SQLITE, limit) :
								string.Format(REMOVE_GPS_DATA_OLDER_THAN_MYSQL, limit);

							// The cutoff is converted with ToUnixTime, matching how Timestamp is
							// compared in gpsdata.
							affected = await connection.ExecuteAsync(query, new { dateTime = dateTime.ToUnixTime() });

							if (affected > 0) logger.Info($"DB.RemoveGPSDataOlderThanAsync. Removed {affected} records from gpsdata");

							await Task.Delay(TimeSpan.FromSeconds(1));
						}

						// Reached once a batch removes nothing. There is no transaction, so
						// batches deleted before a manual lock or an exception stay deleted.
						return true;
					}
					catch (Exception ex)
					{
						logger.Error(ex, $"DB.RemoveGPSDataOlderThanAsync. Rollback transaction");
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, $"DB.RemoveGPSDataOlderThanAsync error. Cannot connect");
				return false;
			}
		}
	}
}
