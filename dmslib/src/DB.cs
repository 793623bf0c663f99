/*
 * Builds SQL Server connection strings and the names of a job's tables, then creates, fills and
 * reads the job list, each job's unit list, and each unit's channel and data tables. Every
 * operation opens its own connection through Open and builds a parameterised command through
 * Command, so table and column names are the only text spliced in, wrapped by Q. Most methods
 * catch any exception, log it through Log and report failure as false or as an empty or partial
 * list; ReadTableInfo lets exceptions through. A job's identifier is its start time in
 * IdentifierFormat, and it prefixes every table name of that job, so a table must be created
 * before rows go into it or are read from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using dct;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    /// <summary>
    /// Access to the DMS job database on SQL Server: the job list, and per job the unit list,
    /// one channel table and one data table per unit ({id}_Channels_{unit}, {id}_Data_{unit}).
    /// </summary>
    public partial class DB
    {
        /// <summary>
        /// One value of a channel with its time
        /// </summary>
        public class DataPoint
        {
            public float value;
            public DateTime dateTime;
        }

        /// <summary>
        /// Holds one row per job; its [Identifier] column is the prefix of that job's unit list,
        /// channel and data table names.
        /// </summary>
        public const string JobListTable = "JobList";
        /// <summary>
        /// Gives fifteen characters: four-digit year, month, day, an underscore, then hours,
        /// minutes and seconds; DateTimeFromIdentifier relies on this fixed length.
        /// </summary>
        public const string IdentifierFormat = "yyyyMMdd_HHmmss";
        /// <summary>Suffix of the column that holds the modified value of a channel</summary>
        public const string ModifiedSuffix = "_1";

        /// <summary>
        /// Already carries the certificate settings from WithCertificateSettings; every Open uses
        /// it.
        /// </summary>
        readonly string connectionString;
        /// <summary>
        /// Passed to MyLog by Log; Open also reads its database name when the connection string
        /// names no catalog.
        /// </summary>
        readonly MainData mainData;

        /// <summary>
        /// mainData must not be null here, because GetConnectionString reads its IP, server,
        /// credential and database fields before the other constructor runs.
        /// </summary>
        public DB(MainData mainData) : this(GetConnectionString(mainData), mainData) { }

        public DB(string connectionString, MainData mainData)
        {
            // Settings the caller wrote into the string are kept; encryption and certificate
            // settings are added only where the string names neither.
            this.connectionString = WithCertificateSettings(connectionString);
            this.mainData = mainData;
        }

        #region connection strings and names

        /// <summary>
        /// Builds a server-level connection string with no database set; GetConnectionString adds
        /// the catalog afterwards.
        /// </summary>
        public static string CreateConnectionString(string ip, string sqlServerName, string user, string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // With an instance name the data source becomes host\instance, for example "srv" and
            // "inst" give srv\inst; with none it is the host alone.
            builder.DataSource = string.IsNullOrEmpty(sqlServerName) ? ip : ip + "\\" + sqlServerName;
            // An empty or null user switches to Windows integrated security, and the password is
            // then ignored.
            if (string.IsNullOrEmpty(user)) builder.IntegratedSecurity = true;
            else
            {
                builder.UserID = user;
                // A null password becomes an empty one, so SQL login is still used with the given
                // user.
                builder.Password = password ?? "";
            }
            // Accepts the server certificate without validating it, and encryption is not
            // required, so servers without a configured certificate still connect.
            builder.TrustServerCertificate = true;
            builder.Encrypt = SqlConnectionEncryptOption.Optional;
            // Connection attempts give up after five seconds.
            builder.ConnectTimeout = 5;
            return builder.ConnectionString;
        }

        /// <summary>
        /// A connection string handed in, with the certificate and encryption settings of CreateConnectionString
        /// where it names neither
        /// </summary>
        internal static string WithCertificateSettings(string connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
            // ShouldSerialize is true only for keywords explicitly present in the string, so
            // naming either one returns the caller's string unchanged, even if the other keyword
            // is absent.
            if (builder.ShouldSerialize("Encrypt") || builder.ShouldSerialize("TrustServerCertificate")) return connectionString;
            builder.TrustServerCertificate = true;
            builder.Encrypt = SqlConnectionEncryptOption.Optional;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Connection to the DMS database on a server
        /// </summary>
        public static string GetConnectionString(string ip, MainData mainData)
        {
            // Uses the admin credentials and instance name from mainData, then adds the database
            // name on top.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(CreateConnectionString(ip, mainData.SQLServerName, mainData.SQLAdminName, mainData.SQLAdminPassword));
            // A null database name leaves the catalog empty; Open then has no name from mainData
            // either, so commands run in the login's default database.
            builder.InitialCatalog = mainData.SQLDatabaseName ?? "";
            return builder.ConnectionString;
        }

        /// <summary>
        /// Connection to the DMS database of this computer
        /// </summary>
        public static string GetConnectionString(MainData mainData)
        {
            return GetConnectionString(mainData.myIp, mainData);
        }

        /// <summary>
        /// For example, identifier X and unit U1 give X_Data_U1; the unit part is the unit's
        /// connection value, as ReadTableInfo shows.
        /// </summary>
        public static string GetDataTableName(string identifier, string unitId)
        {
            return identifier + "_Data_" + unitId;
        }

        public static string GetChannelTableName(string identifier, string unitId)
        {
            return identifier + "_Channels_" + unitId;
        }

        public static string GetUnitListTableName(string identifier)
        {
            return identifier + "_UnitList";
        }

        /// <summary>
        /// Job identifier made from the job's start time
        /// </summary>
        public static string GetIdentifier(DateTime dateTime)
        {
            // The invariant culture keeps digits and calendar independent of the machine's
            // regional settings.
            return dateTime.ToString(IdentifierFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Start time of a job from its identifier; DateTime.MinValue if it is not one
        /// </summary>
        public static DateTime DateTimeFromIdentifier(string identifier)
        {
            // Only the first fifteen characters are parsed, so a longer string such as a table
            // name X_Data_U1 still yields X's start time; null, shorter or non-matching text gives
            // DateTime.MinValue.
            if (identifier != null && identifier.Length >= IdentifierFormat.Length &&
                DateTime.TryParseExact(identifier.Substring(0, IdentifierFormat.Length), IdentifierFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return dt;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Servers offered to the user: this computer, the primary and secondary servers and the known servers, each once
        /// </summary>
        public static List<ServerIpAndPortType> GetServerList(string machineName, string primaryServer, string secondaryServer, List<string> serverIpList, string sqlServerName)
        {
            // Order decides which entry survives a duplicate: primary, secondary, this machine,
            // then the known list.
            List<string> names = new List<string>() { primaryServer, secondaryServer, machineName };
            if (serverIpList != null) names.AddRange(serverIpList);
            List<ServerIpAndPortType> list = new List<ServerIpAndPortType>();
            foreach (string name in names)
            {
                // Blank entries are skipped.
                if (string.IsNullOrWhiteSpace(name)) continue;
                // Compares the trimmed name case-insensitively with entries already added, so "
                // SRV" after "srv" is dropped and the first spelling is kept.
                if (list.Exists(x => string.Equals(x.ip, name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                // Every entry gets the same SQL Server instance name.
                list.Add(new ServerIpAndPortType(name.Trim(), sqlServerName));
            }
            return list;
        }

        /// <summary>
        /// Points the channels at another server and job
        /// </summary>
        public static void RenameServerAndJobIdInChannelList(List<ChannelViewType> channels, string ip, string sqlServerName, string identifier)
        {
            // Changes the channel objects in place; the instance name goes into serverPort.
            foreach (ChannelViewType channel in channels)
            {
                channel.serverIp = ip;
                channel.serverPort = sqlServerName;
                channel.identifier = identifier;
            }
        }

        /// <summary>
        /// The selected channels of a database list
        /// </summary>
        public static List<ChannelViewType> ConvertToChannelList(List<DatabaseType> databases)
        {
            // Walks databases, jobs, units and channels in list order, so the result keeps that
            // nesting order and holds only channels with isSelected set.
            List<ChannelViewType> list = new List<ChannelViewType>();
            foreach (DatabaseType database in databases)
                foreach (JobType job in database.jobList)
                    foreach (UnitType unit in job.unitList)
                        foreach (ChannelType channel in unit.channelList)
                            if (channel.isSelected) list.Add(ToChannelView(database, job, unit, channel));
            return list;
        }

        public static ChannelViewType ToChannelView(DatabaseType database, JobType job, UnitType unit, ChannelType channel)
        {
            // Copies the server fields from the database, job fields from the job, unit fields
            // from the unit and the rest from the channel; serverPort comes from database.port and
            // yAxisId from AxisId.
            return new ChannelViewType()
            {
                serverIp = database.ip,
                serverPort = database.port,
                serverRoleInSystem = job.roleInSystem,
                jobName = job.name,
                identifier = job.identifier,
                unitConnection = unit.connection,
                unitName = unit.name,
                unitNameUser = unit.nameUser,
                channelName = channel.name,
                channelUnitName = channel.unit,
                channelNameUser = channel.nameUser,
                channelUnitNameUser = channel.unitUser,
                A0 = channel.A0,
                B0 = channel.B0,
                A1 = channel.A1,
                B1 = channel.B1,
                yAxisId = channel.AxisId,
                orderIndex = channel.orderIndex,
                Parameters = channel.Parameters
            };
        }

        #endregion

        #region helpers

        /// <summary>
        /// Wraps a table or column name in square brackets and doubles every closing bracket inside
        /// it, so a]b becomes [a]]b]; null gives []. Used where names cannot be passed as
        /// parameters.
        /// </summary>
        internal static string Q(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose; every public method here wraps
        /// it in a using block.
        /// </summary>
        internal SqlConnection Open()
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            // Switches to mainData's database only when the connection string has no Initial
            // Catalog, so one that already names a catalog is not overridden.
            if (string.IsNullOrEmpty(new SqlConnectionStringBuilder(connectionString).InitialCatalog) && !string.IsNullOrEmpty(mainData?.SQLDatabaseName))
                connection.ChangeDatabase(mainData.SQLDatabaseName);
            return connection;
        }

        /// <summary>
        /// Takes alternating name and value arguments; with an odd count the loop condition i + 1
        /// &lt; Length drops the last item, for example five items give two parameters.
        /// </summary>
        internal static SqlCommand Command(SqlConnection connection, string sql, params object[] nameValuePairs)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Runs one statement that returns no rows on a fresh connection; what is the label written
        /// to the log. True means no exception, even if an UPDATE matched no row.
        /// </summary>
        internal bool Execute(string what, string sql, params object[] nameValuePairs)
        {
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, sql, nameValuePairs))
                {
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, opening the connection included, is logged and reported only as
                // false.
                Log(what, ex);
                return false;
            }
        }

        internal void Log(string what, Exception ex)
        {
            // Only the exception message is written, prefixed with DB. and the operation label.
            MyLog.Write(mainData, "DB." + what + ": " + ex.Message);
        }

        internal static string Text(IDataRecord r, int i)
        {
            // SQL NULL becomes an empty string; other values are converted with the invariant
            // culture.
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        internal static DateTime Date(IDataRecord r, int i)
        {
            // SQL NULL becomes DateTime.MinValue.
            return r.IsDBNull(i) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(i));
        }

        private static float Value(IDataRecord r, int i)
        {
            // SQL NULL becomes float.NaN.
            return r.IsDBNull(i) ? float.NaN : Convert.ToSingle(r.GetValue(i));
        }

        #endregion

        #region tables

        /// <summary>
        /// Returns false if the check failed; exists tells whether the table is there
        /// </summary>
        public bool CheckIfTableExists(string table, ref bool exists)
        {
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT COUNT(*) FROM sys.tables WHERE [name] = @name", "@name", table))
                {
                    exists = Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("CheckIfTableExists", ex);
                return false;
            }
        }

        /// <summary>
        /// Appends to the given list without clearing it, so it must not be null; if reading fails
        /// partway, the names read so far stay in it.
        /// </summary>
        public bool GetTablesNames(ref List<string> tablesNames)
        {
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT [name] FROM sys.tables"))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) tablesNames.Add(reader.GetString(0));
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("GetTablesNames", ex);
                return false;
            }
        }

        public bool RemoveTable(string table)
        {
            // IF EXISTS makes dropping a missing table succeed and return true.
            return Execute("RemoveTable", "DROP TABLE IF EXISTS " + Q(table));
        }

        /// <summary>
        /// Returns columns in table order; a failure is logged and yields an empty list, the same
        /// as for a table that does not exist.
        /// </summary>
        public List<string> ReadColumnNames(string table)
        {
            List<string> columns = new List<string>();
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT [COLUMN_NAME] FROM INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = @table ORDER BY [ORDINAL_POSITION]", "@table", table))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) columns.Add(reader.GetString(0));
                }
            }
            catch (Exception ex)
            {
                Log("ReadColumnNames", ex);
            }
            return columns;
        }

        /// <summary>
        /// Adds a channel's columns (real) to a data table: the value and its modified value, as CreateDataTable makes them
        /// </summary>
        public bool AddColumnInTable(string table, string column)
        {
            // Adds the value column and its ModifiedSuffix partner in one statement, so either
            // both appear or neither does.
            return Execute("AddColumnInTable", "ALTER TABLE " + Q(table) + " ADD " + Q(column) + " real NULL, " + Q(column + ModifiedSuffix) + " real NULL");
        }

        /// <summary>
        /// MAX(ID) of a table, -1 if it is empty
        /// </summary>
        public bool ReadTopId(string table, ref int topId)
        {
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT ISNULL(MAX([ID]), -1) FROM " + Q(table)))
                {
                    // ISNULL turns the NULL of an empty table into -1; a missing table throws, so
                    // false is returned and topId keeps its old value.
                    topId = Convert.ToInt32(command.ExecuteScalar());
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("ReadTopId", ex);
                return false;
            }
        }

        public bool CreateTableUnitList(string identifier)
        {
            // [Connection] receives the unit's id from InsertIntoUnitListTable and is the unit
            // part of the channel and data table names.
            return Execute("CreateTableUnitList", "CREATE TABLE " + Q(GetUnitListTableName(identifier)) + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
                "[Connection] nvarchar(100) NOT NULL, [Manufacturer] nvarchar(100) NOT NULL, [Name] nvarchar(100) NOT NULL, [NameUser] nvarchar(500) NULL, " +
                "[channelList] nvarchar(100) NOT NULL, [UID] nvarchar(100) NULL)");
        }

        public bool CreateChannelTable(string identifier, string unitId)
        {
            // The columns are read back in ID order by ReadChannelList, so insertion order is
            // channel order.
            return Execute("CreateChannelTable", "CREATE TABLE " + Q(GetChannelTableName(identifier, unitId)) + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, " +
                "[Name] nvarchar(max) NOT NULL, [Unit] nvarchar(max) NOT NULL, [NameUser] nvarchar(max) NULL, [Parameters] nvarchar(max) NULL)");
        }

        /// <summary>
        /// Data table with a value and a modified-value column per channel
        /// </summary>
        public bool CreateDataTable(string identifier, string unitId, List<ChannelListType> channels)
        {
            // With channels P and T the fragment becomes ", [P] real NULL, [P_1] real NULL, [T]
            // real NULL, [T_1] real NULL"; an empty list gives a table with only ID and DateTime.
            string columns = "";
            foreach (ChannelListType channel in channels)
                columns += ", " + Q(channel.name) + " real NULL, " + Q(channel.name + ModifiedSuffix) + " real NULL";
            // If two channels produce the same column name, such as P_1 and the partner of P,
            // CREATE fails and false is returned.
            return Execute("CreateDataTable", "CREATE TABLE " + Q(GetDataTableName(identifier, unitId)) + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [DateTime] datetime NOT NULL" + columns + ")");
        }

        public bool InsertIntoChannelNamesTable(string identifier, string unitId, ChannelListType channel)
        {
            // A null unit is stored as an empty string because [Unit] is NOT NULL; a null user
            // name or null parameters become SQL NULL.
            return Execute("InsertIntoChannelNamesTable", "INSERT INTO " + Q(GetChannelTableName(identifier, unitId)) + " ([Name],[Unit],[NameUser],[Parameters]) VALUES (@name, @unit, @nameUser, @parameters)",
                "@name", channel.name, "@unit", channel.unit ?? "", "@nameUser", channel.nameUser, "@parameters", channel.parameters);
        }

        public bool UpdateInChannelNamesTable(string identifier, string unitId, string oldName, ChannelListType channel)
        {
            // Matches every row with the old name; [Parameters] is left as it was.
            return Execute("UpdateInChannelNamesTable", "UPDATE " + Q(GetChannelTableName(identifier, unitId)) + " SET [Name] = @name, [Unit] = @unit, [NameUser] = @nameUser WHERE [Name] = @oldName",
                "@name", channel.name, "@unit", channel.unit ?? "", "@nameUser", channel.nameUser, "@oldName", oldName);
        }

        public bool InsertIntoUnitListTable(string identifier, UnitListType unit)
        {
            // unit.id goes into [Connection]; the NOT NULL text columns get empty strings for null
            // values, while the user name and UID may be NULL.
            return Execute("InsertIntoUnitListTable", "INSERT INTO " + Q(GetUnitListTableName(identifier)) + " ([Connection],[Manufacturer],[Name],[NameUser],[channelList],[UID]) " +
                "VALUES (@connection, @manufacturer, @name, @nameUser, @channelList, @uid)",
                "@connection", unit.id, "@manufacturer", unit.manufacturer ?? "", "@name", unit.name ?? "", "@nameUser", unit.nameUser, "@channelList", unit.channelListFilename ?? "", "@uid", unit.UID);
        }

        #endregion

        #region job list

        public bool CreateTableJobList()
        {
            // ConnectedUnits and DataTablesExist are text columns; ReadJobs parses them back into
            // a number and a flag.
            return Execute("CreateTableJobList", "CREATE TABLE " + Q(JobListTable) + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Identifier] nvarchar(100) NOT NULL, " +
                "[Name] nvarchar(500) NULL, [StartDateTime] datetime NULL, [StopDateTime] datetime NULL, [RoleInSystem] nvarchar(50) NULL, [ConnectedUnits] nvarchar(100) NULL, " +
                "[DataSize_kB] float NULL, [DataTablesExist] nvarchar(10) NULL, [JobType] int NULL)");
        }

        public bool InsertIntoJobListTable(string identifier, string jobName, RoleInSystem roleInSystem, int connectedUnits, int jobType)
        {
            // Stores the role by its enum name, which ReadJobs parses back with Enum.TryParse.
            return InsertIntoJobListTable(identifier, jobName, roleInSystem.ToString(), connectedUnits, jobType);
        }

        /// <summary>
        /// The role as the [RoleInSystem] column holds it (the name of a RoleInSystem)
        /// </summary>
        public bool InsertIntoJobListTable(string identifier, string jobName, string roleInSystem, int connectedUnits, int jobType)
        {
            // A new job starts with size 0 and DataTablesExist 'True'; start and stop times stay
            // NULL until the UpdateJobListTable overloads set them.
            return Execute("InsertIntoJobListTable", "INSERT INTO " + Q(JobListTable) + " ([Identifier],[Name],[RoleInSystem],[ConnectedUnits],[DataSize_kB],[DataTablesExist],[JobType]) " +
                "VALUES (@identifier, @name, @role, @units, 0, 'True', @jobType)",
                "@identifier", identifier, "@name", jobName, "@role", roleInSystem, "@units", connectedUnits.ToString(CultureInfo.InvariantCulture), "@jobType", jobType);
        }

        /// <summary>Start of the job</summary>
        public bool UpdateJobListTable(string identifier, DateTime startDateTime)
        {
            // Updates every row that carries this identifier.
            return Execute("UpdateJobListTable", "UPDATE " + Q(JobListTable) + " SET [StartDateTime] = @start WHERE [Identifier] = @identifier", "@start", startDateTime, "@identifier", identifier);
        }

        public bool UpdateJobListTable(string identifier, bool isJobSimulation)
        {
            // Stores Constants.JOBTYPE_SIMULATION for a simulation and 0 otherwise; ReadJobs
            // derives isJobSimulation from the same comparison.
            return Execute("UpdateJobListTable", "UPDATE " + Q(JobListTable) + " SET [JobType] = @jobType WHERE [Identifier] = @identifier",
                "@jobType", isJobSimulation ? Constants.JOBTYPE_SIMULATION : 0, "@identifier", identifier);
        }

        public bool UpdateJobListTable(string identifier, string jobName)
        {
            return Execute("UpdateJobListTable", "UPDATE " + Q(JobListTable) + " SET [Name] = @name WHERE [Identifier] = @identifier", "@name", jobName, "@identifier", identifier);
        }

        /// <summary>End of the job and its data size</summary>
        public bool UpdateJobListTable(string identifier, DateTime stopDateTime, double dataSizeKB)
        {
            // Sets end time and size together in one statement.
            return Execute("UpdateJobListTable", "UPDATE " + Q(JobListTable) + " SET [StopDateTime] = @stop, [DataSize_kB] = @size WHERE [Identifier] = @identifier",
                "@stop", stopDateTime, "@size", dataSizeKB, "@identifier", identifier);
        }

        /// <summary>
        /// ReadJobs reads by position, so this column order must match the indexes 0 to 9 used
        /// there.
        /// </summary>
        private const string JobColumns = "[ID],[Identifier],[Name],[StartDateTime],[StopDateTime],[RoleInSystem],[ConnectedUnits],[DataSize_kB],[DataTablesExist],[JobType]";

        /// <summary>
        /// Shared reader for the job queries; any failure is logged and the jobs read up to that
        /// point are returned.
        /// </summary>
        private List<JobType> ReadJobs(string sql, params object[] nameValuePairs)
        {
            List<JobType> jobs = new List<JobType>();
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, sql, nameValuePairs))
                using (SqlDataReader r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        JobType job = new JobType()
                        {
                            id = Convert.ToInt32(r.GetValue(0)),
                            identifier = Text(r, 1),
                            name = Text(r, 2),
                            startJob = Date(r, 3),
                            stopJob = Date(r, 4),
                            dataSizeKB = r.IsDBNull(7) ? 0 : Convert.ToDouble(r.GetValue(7)),
                            dataTablesExist = Text(r, 8).Equals("True", StringComparison.OrdinalIgnoreCase),
                            jobType = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9))
                        };
                        // An empty or unknown role leaves the job's default role; Enum.TryParse
                        // also accepts numeric text.
                        if (Enum.TryParse(Text(r, 5), out RoleInSystem role)) job.roleInSystem = role;
                        // Text that is not a number leaves connectedUnits at 0, since TryParse
                        // writes 0 on failure.
                        int.TryParse(Text(r, 6), out job.connectedUnits);
                        job.isJobSimulation = job.jobType == Constants.JOBTYPE_SIMULATION;
                        jobs.Add(job);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every caller logs under the same label, whichever query failed.
                Log("ReadJobList", ex);
            }
            return jobs;
        }

        /// <summary>
        /// All jobs, newest first (units not read)
        /// </summary>
        public List<JobType> ReadJobList()
        {
            // Newest first, assuming ID grows with insertion as IDENTITY does.
            return ReadJobs("SELECT " + JobColumns + " FROM " + Q(JobListTable) + " ORDER BY [ID] DESC");
        }

        /// <summary>
        /// A job with its units; null if it is not in the job list
        /// </summary>
        public JobType ReadJobInfo(string identifier)
        {
            // If an identifier appears more than once, the row with the highest ID is taken.
            List<JobType> jobs = ReadJobs("SELECT TOP 1 " + JobColumns + " FROM " + Q(JobListTable) + " WHERE [Identifier] = @identifier ORDER BY [ID] DESC", "@identifier", identifier);
            return WithUnits(jobs);
        }

        /// <summary>
        /// The newest job with its units; null if there is none
        /// </summary>
        public JobType ReadLastJob()
        {
            return WithUnits(ReadJobs("SELECT TOP 1 " + JobColumns + " FROM " + Q(JobListTable) + " ORDER BY [ID] DESC"));
        }

        /// <summary>
        /// Loads the units only for the first job of the list, which the TOP 1 queries make the
        /// only one; user names are not translated because the dictionary is null.
        /// </summary>
        private JobType WithUnits(List<JobType> jobs)
        {
            if (jobs.Count == 0) return null;
            jobs[0].unitList = ReadUnitList(jobs[0].identifier, null);
            return jobs[0];
        }

        #endregion

        #region units and channels

        /// <summary>
        /// Units of a job (channels not read); user names translated when a dictionary is given
        /// </summary>
        public List<UnitType> ReadUnitList(string identifier, LngDictionary dictionary)
        {
            List<UnitType> units = new List<UnitType>();
            try
            {
                // The stored channelList column is not read.
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT [ID],[Connection],[Manufacturer],[Name],[NameUser],[UID] FROM " + Q(GetUnitListTableName(identifier)) + " ORDER BY [ID]"))
                using (SqlDataReader r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = Text(r, 3);
                        units.Add(new UnitType()
                        {
                            id = Convert.ToInt32(r.GetValue(0)),
                            connection = Text(r, 1),
                            manufacturer = Text(r, 2),
                            name = name,
                            nameUser = dictionary == null ? Text(r, 4) : dictionary.ExcludeTranslation(Text(r, 4), name),
                            UID = Text(r, 5)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ReadUnitList", ex);
            }
            return units;
        }

        /// <summary>
        /// Channels of a unit; nameUser is translated when a dictionary is given, channelTranslations keeps all translations
        /// </summary>
        public List<ChannelType> ReadChannelList(string identifier, string unitConnection, LngDictionary dictionary, bool translate = true)
        {
            List<ChannelType> channels = new List<ChannelType>();
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = Command(connection, "SELECT [Name],[Unit],[NameUser],[Parameters] FROM " + Q(GetChannelTableName(identifier, unitConnection)) + " ORDER BY [ID]"))
                using (SqlDataReader r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string name = Text(r, 0);
                        // The raw [NameUser] text is kept in channelTranslations even when
                        // nameUser gets a translated value.
                        string translations = Text(r, 2);
                        channels.Add(new ChannelType()
                        {
                            name = name,
                            unit = Text(r, 1),
                            unitOrigin = Text(r, 1),
                            unitUser = Text(r, 1),
                            channelTranslations = translations,
                            nameUser = translate && dictionary != null ? dictionary.ExcludeTranslation(translations, name) : (string.IsNullOrEmpty(translations) ? name : translations),
                            Parameters = Text(r, 3),
                            orderIndex = channels.Count
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ReadChannelList", ex);
            }
            return channels;
        }

        /// <summary>
        /// First and last row of a unit's data table (endID -1 if it holds none)
        /// </summary>
        public DataTableInfoType ReadTableInfo(UnitType unit, string identifier, LngDictionary dictionary)
        {
            // Unlike the other readers there is no catch here: a missing table or failed
            // connection throws to the caller.
            DataTableInfoType info = new DataTableInfoType() { dataTableName = GetDataTableName(identifier, unit.connection) };
            string table = Q(info.dataTableName);
            using (SqlConnection connection = Open())
            using (SqlCommand command = Command(connection, "SELECT TOP 1 [ID],[DateTime] FROM " + table + " ORDER BY [ID]; SELECT TOP 1 [ID],[DateTime] FROM " + table + " ORDER BY [ID] DESC"))
            using (SqlDataReader r = command.ExecuteReader())
            {
                // An empty table yields no rows in either set, so the ID and time fields keep the
                // values DataTableInfoType starts with.
                if (r.Read())
                {
                    info.startID = Convert.ToInt32(r.GetValue(0));
                    info.startDateTime = Date(r, 1);
                }
                // NextResult moves to the second query's rows; with a single data row both sets
                // return that same row.
                if (r.NextResult() && r.Read())
                {
                    info.endID = Convert.ToInt32(r.GetValue(0));
                    info.endDateTime = Date(r, 1);
                }
            }
            return info;
        }

        #endregion
    }
}
