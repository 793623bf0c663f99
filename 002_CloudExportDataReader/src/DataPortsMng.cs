/*
 * Holds the two DataPortsJob instances, "J0" with prefix "Job1: " and "J1" with prefix "Job2: ",
 * and merges their results into combined lists. Each channel query puts the first job's entries
 * before the second job's. SetNewValue tries the first job and moves on to the second only when
 * the first returns false. GetDataPortsJob maps job number 1 to the second job, and every other
 * value, including null, to the first.
 */
using CloudExport.Common.Models.Configuration;
using CloudExport.Common.Models.WebServerApi;
using CloudExport.DataReader.DataPorts;
using CloudExport.DataReader.Models;
using NLog;
using System.Collections.Generic;
using System.Linq;

namespace CloudExport.DataReader
{
    public class DataPortsMng
    {
        /// <summary>
        /// Get TotalChannels of DataPortsJob and DataPortsJob2
        /// </summary>
        /// <returns></returns>
        public List<TotalChannelResponse> GetTotalChannels()
        {
            List<TotalChannelResponse> softwareChannels = GetSoftwareTotalChannels();
            List<TotalChannelResponse> gpioChannels = GetGpioTotalChannels();
            List<TotalChannelResponse> owaIOWorkhoursChannels = GetOwaIOWorkhoursChannels();

            // The combined list holds all software channels, then all GPIO channels, then all
            // OwaIO workhours channels, with the first job's entries first inside each group.
            return softwareChannels.Concat(gpioChannels).Concat(owaIOWorkhoursChannels).ToList();
        }

        public List<TotalChannelResponse> GetSoftwareTotalChannels()
        {
            return this.DataPortsJob.GetSoftwareTotalChannels().Concat(DataPortsJob2.GetSoftwareTotalChannels()).ToList();
        }

        public List<TotalChannelResponse> GetGpioTotalChannels()
        {
            return this.DataPortsJob.GetGpioTotalChannels().Concat(DataPortsJob2.GetGpioTotalChannels()).ToList();
        }

        public List<TotalChannelResponse> GetOwaIOWorkhoursChannels()
        {
            return this.DataPortsJob.GetOwaIOWorkhoursChannels().Concat(DataPortsJob2.GetOwaIOWorkhoursChannels()).ToList();
        }

        public bool SetNewValue(string connection, string channelId, float newValue)
        {
            // Because || short-circuits, the second job is only asked when the first returns
            // false; the result is true if either job took the value.
            return this.DataPortsJob.SetNewValue(connection, channelId, newValue) || DataPortsJob2.SetNewValue(connection, channelId, newValue);
        }

        /// <summary>
        /// Get or Create DataPortsJob
        /// </summary>
        /// <param name="jobNumber">The job number (0/null/other or 1)</param>
        /// <returns></returns>
        public DataPortsJob GetDataPortsJob(int? jobNumber)
        {
            return jobNumber switch
            {
                1 => DataPortsJob2,
                _ => DataPortsJob,
            };
        }

        /// <summary>
        /// DataPorts Job 1
        /// </summary>
        public DataPortsJob DataPortsJob { get; set; } = new DataPortsJob("J0", "Job1: ");

        /// <summary>
        /// DataPorts Job 2
        /// </summary>
        public DataPortsJob DataPortsJob2 { get; set; } = new DataPortsJob("J1", "Job2: ");
    }
}
