using System;
using System.IO;

namespace CloudExport.Common.Models
{
    /// <summary>
    /// Folders of the program: BaseDir holds config/, db/, logs/, tmp/; SDir holds the hardware code file hCode
    /// </summary>
    public class AppSettings
    {
        public string BaseDir { get; set; }
        public string SDir { get; set; }

        public AppSettings()
        {
            BaseDir = GetDefaultBaseDir();
            SDir = GetDefaultSDir(BaseDir);
        }

        public AppSettings(string baseDir, string sDir)
        {
            BaseDir = baseDir;
            SDir = sDir;
        }

        /// <summary>
        /// BASE_DIR environment variable, else C:\CloudExport on Windows and /cloudexport elsewhere
        /// </summary>
        public static string GetDefaultBaseDir()
        {
            var baseDir = Environment.GetEnvironmentVariable("BASE_DIR");
            if (!string.IsNullOrWhiteSpace(baseDir))
                return baseDir;
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? @"C:\CloudExport" : "/cloudexport";
        }

        /// <summary>
        /// S_DIR environment variable, else the folder "s" in the base folder
        /// </summary>
        public static string GetDefaultSDir(string baseDir)
        {
            var sDir = Environment.GetEnvironmentVariable("S_DIR");
            return string.IsNullOrWhiteSpace(sDir) ? Path.Combine(baseDir, "s") : sDir;
        }
    }
}
