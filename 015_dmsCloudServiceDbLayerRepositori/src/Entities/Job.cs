using System;
using dmsCloudService.Common.Enums;

namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// Row of [dbo].[JobList]
    /// </summary>
    public class Job
    {
        public int Id { get; set; }

        public string Identifier { get; set; }

        public string Name { get; set; }

        public DateTime? StartDateTime { get; set; }

        public DateTime? StopDateTime { get; set; }

        public string RoleInSystem { get; set; }

        public string ConnectedUnits { get; set; }

        public double? DataSize_kB { get; set; }

        public string DataTablesExist { get; set; }

        public JobType JobType { get; set; }

        /// <summary>
        /// A job is live while it has no stop time
        /// </summary>
        public bool IsLive => StopDateTime == null;
    }
}
