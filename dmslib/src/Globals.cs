using System;

namespace dmslib
{
    /// <summary>
    /// File, folder and program names shared by the DMS programs
    /// </summary>
    public static class Globals
    {
        public static string configFolder = "cfg";
        public static string dmsConfigFileName = "dms.cfg";
        public static string serverProcessName = "DMS";
        public static string JobProperties = "JobProperties.exe";
        public static string jobReportName = "JobReport.exe";
        public static string EventLoggerName = "EventLogger.exe";
        public static string dataViewerProgramName = "DataViewer.exe";
        public static string PumpingScheduleProgramName = "PumpingSchedule.exe";
        public static string WellboreViewDataFolder = "WellboreView";
        public static string JobSettingsFolder = "JobSettings";
        public static string FluidDataFilename = "Fluids.json";
        public static string ProppantDataFilename = "Proppants.json";
        public static string TubularDataFilename = "Tubulars.json";

        /// <summary>
        /// Identifies the computer that writes an event (SenderUID column, at most 100 characters)
        /// </summary>
        public static string GetSenderUID(MainData mainData)
        {
            string uid = Environment.MachineName + "@" + (mainData?.myIp ?? "");
            return uid.Length > 100 ? uid.Substring(0, 100) : uid;
        }
    }
}
