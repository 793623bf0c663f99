using CloudExport.Common.Models;
using Microsoft.Extensions.Configuration;

namespace CloudExport.Common.Extensions
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Connection string "ConnectionStrings:{name}" of the configuration
        /// </summary>
        public static string GetConnectionString(IConfiguration configuration, string name)
        {
            return configuration.GetSection("ConnectionStrings")[name];
        }

        /// <summary>
        /// Base folder: setting "BaseDir", else the BASE_DIR environment variable, else the default
        /// </summary>
        public static string GetBaseDir(this IConfiguration configuration)
        {
            var baseDir = configuration["BaseDir"];
            return string.IsNullOrWhiteSpace(baseDir) ? AppSettings.GetDefaultBaseDir() : baseDir;
        }

        /// <summary>
        /// Folder of the hardware code: setting "SDir", else the S_DIR environment variable, else the default
        /// </summary>
        public static string GetSDir(this IConfiguration configuration)
        {
            var sDir = configuration["SDir"];
            return string.IsNullOrWhiteSpace(sDir) ? AppSettings.GetDefaultSDir(configuration.GetBaseDir()) : sDir;
        }
    }
}
