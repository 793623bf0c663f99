using System;
using System.Collections.Generic;

namespace dmslib
{
    /// <summary>
    /// A DMS server (SQL Server) with its jobs
    /// </summary>
    public class DatabaseType
    {
        public string ip = "";
        /// <summary>SQL Server instance name</summary>
        public string port = "";
        public List<JobType> jobList = new List<JobType>();
    }

    /// <summary>
    /// A server address offered to the user (server list of the programs)
    /// </summary>
    public class ServerIpAndPortType
    {
        public string ip = "";
        public string port = "";

        public ServerIpAndPortType() { }

        public ServerIpAndPortType(string ip, string port)
        {
            this.ip = ip;
            this.port = port;
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(port) ? ip : ip + "\\" + port;
        }
    }

    /// <summary>
    /// A job (row of the JobList table) with its units
    /// </summary>
    public class JobType
    {
        public int id;
        public string identifier = "";
        public string name = "";
        public DateTime startJob;
        /// <summary>Default (DateTime.MinValue) while the job is running</summary>
        public DateTime stopJob;
        public RoleInSystem roleInSystem = RoleInSystem.PrimaryServer;
        public int connectedUnits;
        public double dataSizeKB;
        public bool dataTablesExist;
        public int jobType;
        public bool isJobSimulation;
        public List<UnitType> unitList = new List<UnitType>();

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// A unit of a job (row of the {id}_UnitList table) with its channels
    /// </summary>
    public class UnitType
    {
        public int id;
        public string connection = "";
        public string manufacturer = "";
        public string name = "";
        public string nameUser = "";
        public string UID = "";
        public List<ChannelType> channelList = new List<ChannelType>();

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// A row to write into the {id}_UnitList table
    /// </summary>
    public class UnitListType
    {
        public string id = "";
        public string manufacturer = "";
        public string name = "";
        public string nameUser = "";
        public string channelListFilename = "";
        public string UID = "";
    }

    /// <summary>
    /// A channel of a unit (row of the {id}_Channels_{unit} table)
    /// </summary>
    public class ChannelType
    {
        public string name = "";
        /// <summary>Unit of the values in the database</summary>
        public string unit = "";
        /// <summary>Unit as written in the channel table</summary>
        public string unitOrigin = "";
        public string nameUser = "";
        public string unitUser = "";
        /// <summary>Channel name translated into the program's language</summary>
        public string channelTranslations = "";
        public string Parameters = "";
        public double A0 = 1, B0 = 0, A1 = 1, B1 = 0;
        public int AxisId;
        public bool isSelected;
        public int orderIndex;

        public override string ToString()
        {
            return string.IsNullOrEmpty(nameUser) ? name : nameUser;
        }
    }

    /// <summary>
    /// A channel definition to create in a channel table
    /// </summary>
    public class ChannelListType
    {
        public string name = "";
        public string unit = "";
        public string nameUser = "";
        public string nameTranslated = "";
        public string parameters = "";
    }

    /// <summary>
    /// A channel chosen for viewing: where it is (server, job, unit) and how it is shown
    /// </summary>
    public class ChannelViewType
    {
        public string serverIp { get; set; } = "";
        public string serverPort { get; set; } = "";
        public RoleInSystem serverRoleInSystem { get; set; }
        public string jobName { get; set; } = "";
        public string identifier { get; set; } = "";
        public string unitConnection { get; set; } = "";
        public string unitName { get; set; } = "";
        public string unitNameUser { get; set; } = "";
        public string channelName { get; set; } = "";
        public string channelUnitName { get; set; } = "";
        public string channelNameUser { get; set; } = "";
        public string channelUnitNameUser { get; set; } = "";
        /// <summary>Factor (A) and offset (B) of the stored unit (0) and of the shown unit (1), see UnitConverter.CalculateValue</summary>
        public double A0 { get; set; } = 1;
        public double B0 { get; set; } = 0;
        public double A1 { get; set; } = 1;
        public double B1 { get; set; } = 0;
        public int yAxisId { get; set; }
        public int orderIndex { get; set; }
        public string Parameters { get; set; } = "";

        public override string ToString()
        {
            return string.IsNullOrEmpty(channelNameUser) ? channelName : channelNameUser;
        }
    }

    /// <summary>
    /// A calculated channel (DataCreator)
    /// </summary>
    public class NewChannelType
    {
        public string name = "";
        public string unit = "";
        public string formula = "";
        public float previousValue;
    }

    /// <summary>
    /// Start and end of the data of one data table
    /// </summary>
    public class DataTableInfoType
    {
        public string dataTableName = "";
        public List<string> channels = new List<string>();
        public DateTime startDateTime;
        public DateTime endDateTime;
        public int startID = -1;
        /// <summary>-1 if the table holds no data</summary>
        public int endID = -1;
    }

    /// <summary>
    /// Settings saved by a program for the DMS host (current settings file)
    /// </summary>
    public class DMSSaves
    {
        public List<NewChannelType> newChannels = new List<NewChannelType>();
        public DSData dsData = new DSData();
        /// <summary>A job design of 020 WellboreView3D: its settings and job data</summary>
        public LDData ldData;
        public JobData jobData;
    }
}
