/*
 * Collects the fixed strings the DMS programs share: command-line argument prefixes and flags,
 * named-pipe message names, names of generated tables, folder and program names, and e-mail size
 * limits. It also holds a palette of ten stage colours. The class keeps no state. DefaultColor is
 * its only logic, and it maps any stage number onto the palette by remainder, so stage colours
 * repeat every ten stages.
 */
using System.Windows.Media;

namespace dmslib
{
    /// <summary>
    /// Command-line arguments, named-pipe messages and names shared by the DMS host and its programs
    /// </summary>
    public static class Constants
    {
        // command-line arguments (prefixes, the value follows)
        public const string DMSCONFIG = "DMSCONFIG=";
        public const string PRIMARYSERVER = "PRIMARYSERVER=";
        public const string SECONDARYSERVER = "SECONDARYSERVER=";
        public const string CONNECTEDSERVER = "CONNECTEDSERVER=";
        public const string CURRENTSETTINGS = "CURRENTSETTINGS=";
        public const string SELECTEDJOB = "SELECTEDJOB=";
        public const string VIEWMODE = "VIEWMODE=";
        /// <summary>
        /// Unlike the prefixes around them, LOCKCREATINGDATA, LIMITEDACCESS, CHARTVIEW and
        /// AP_QUICK_JOBREPORT end without '=', so nothing follows them.
        /// </summary>
        public const string LOCKCREATINGDATA = "LOCKCREATINGDATA";
        public const string LIMITEDACCESS = "LIMITEDACCESS";
        public const string WV_MODE = "WV_MODE=";
        public const string DATAVIEWEROPTION = "DATAVIEWEROPTION=";
        public const string CHARTVIEW = "CHARTVIEW";
        public const string AP_QUICK_JOBREPORT = "AP_QUICK_JOBREPORT";
        public const string DESTINATION_PICTUREFILE = "DESTINATION_PICTUREFILE=";
        public const string DESTINATION_SETTINGSFILE = "DESTINATION_SETTINGSFILE=";
        public const string JOB_START = "JOB_START=";
        public const string JOB_END = "JOB_END=";
        public const string TITLE = "TITLE=";

        // view modes
        public const string BHC = "BHC";

        // named-pipe messages
        public const string NP_ACTIVATE_WINDOW = "NP_ACTIVATE_WINDOW";
        public const string NP_CLOSEWINDOW = "NP_CLOSEWINDOW";
        public const string NP_FORCE_CLOSEWINDOW = "NP_FORCE_CLOSEWINDOW";
        public const string NP_JOBIDENTIFIER = "NP_JOBIDENTIFIER";
        public const string NP_DATACREATOR_LOADED = "NP_DATACREATOR_LOADED";
        public const string NP_BHC_LOADED = "NP_BHC_LOADED";
        public const string NP_BHC_TABLE_CREATED = "NP_BHC_TABLE_CREATED";
        public const string NP_PUMPINGSCHEDULE_LOADED = "NP_PUMPINGSCHEDULE_LOADED";
        public const string NP_RESET_TOTAL = "NP_RESET_TOTAL";
        public const string NP_SET_VALUE = "NP_SET_VALUE";

        // generated tables
        public const string GENERATED_TABLE_ID = "GEN";
        public const string GENERATED_UNIT_NAME = "GeneratedChannels";
        public const string WV_BHP_TABLE_NAME = "BHP";
        public const string WV_JS_TABLE_NAME = "JS";
        public const string WV_BHC_TABLE_NAME = "BHC";
        public const int JOBTYPE_SIMULATION = 1;

        // folders and programs
        public const string DMS_MAIN_FOLDER = "C:\\DMS";
        public const string TORQUE_TESTING_FOLDER = "TorqueTesting";
        public const string JOBREPORT_MAINFOLDER = "JobReport";
        public const string JOBREPORT_REPORTSFOLDER = "Reports";
        public const string JOBREPORT_REPORTSFOLDER_TEMP = "ReportsTemp";
        public const string JOBREPORT_TEMPLATESFOLDER = "Templates";
        public const string JOBREPORT_SETTINGSFOLDER = "Settings";
        public const string DATAVIEWER_PROGRAMNAME = "DataViewer";

        // e-mail limits (bytes)
        public const long MAX_ATTACHMENT_SIZE = 10000000;
        public const long MAX_EMAIL_SIZE = 20000000;

        /// <summary>
        /// The order matters because DefaultColor picks an entry by position; adding or removing
        /// entries changes the repeat length and every stage's colour.
        /// </summary>
        static readonly Color[] stageColors = new Color[]
        {
            Color.FromRgb(0x1F, 0x77, 0xB4), Color.FromRgb(0xFF, 0x7F, 0x0E), Color.FromRgb(0x2C, 0xA0, 0x2C),
            Color.FromRgb(0xD6, 0x27, 0x28), Color.FromRgb(0x94, 0x67, 0xBD), Color.FromRgb(0x8C, 0x56, 0x4B),
            Color.FromRgb(0xE3, 0x77, 0xC2), Color.FromRgb(0x7F, 0x7F, 0x7F), Color.FromRgb(0xBC, 0xBD, 0x22),
            Color.FromRgb(0x17, 0xBE, 0xCF)
        };

        /// <summary>
        /// Default colour of a pumping stage (repeats every 10 stages)
        /// </summary>
        public static Color DefaultColor(int stageNumber)
        {
            // In C# the remainder of a negative number is negative and would index outside the
            // array, so negative stage numbers are clamped to 0 and get the first colour.
            if (stageNumber < 0) stageNumber = 0;
            // For example, stage 13 gives 13 % 10 = 3, the fourth colour, and stage 10 wraps back
            // to the first colour.
            return stageColors[stageNumber % stageColors.Length];
        }
    }
}
