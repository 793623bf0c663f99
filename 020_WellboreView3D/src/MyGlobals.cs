namespace WellboreView3D
{
    class MyGlobals
    {
        public static int DefaultColorTheme = 1;
        public static int defaultWindowFrameStyle = 0;
        /// <summary>Settings (LDData) of each mode, in the config folder</summary>
        public static string defaultSettingsFilenameBHC = "wvbhc.cfg";
        public static string defaultSettingsFilenameBHP = "wvbhp.cfg";
        public static string defaultSettingsFilenameJS = "wvjs.cfg";
    }
}
