using System;
using System.Globalization;
using System.Linq;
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
        /// <summary>
        /// Day the program was built (its "ReleaseDate" assembly metadata)
        /// </summary>
        public DateTime? ReleaseDate { get; set; }

        public SoftwareInfo()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version ?? new Version(1, 0, 0);
            VersionForOLM = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            var releaseDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ReleaseDate");
            if (releaseDate != null)
                ReleaseDate = DateTime.ParseExact(releaseDate.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }
}
