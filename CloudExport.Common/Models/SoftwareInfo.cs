using System;
using System.IO;
using System.Reflection;

namespace CloudExport.Common.Models
{
    /// <summary>
    /// Version and release date of the running program (its entry assembly)
    /// </summary>
    public class SoftwareInfo
    {
        /// <summary>
        /// Version sent to the licence server, "major.minor.build"
        /// </summary>
        public string VersionForOLM { get; set; }
        public DateTime? ReleaseDate { get; set; }

        public SoftwareInfo()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version ?? new Version(1, 0, 0);
            VersionForOLM = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            if (!string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location))
                ReleaseDate = File.GetLastWriteTimeUtc(assembly.Location);
        }
    }
}
