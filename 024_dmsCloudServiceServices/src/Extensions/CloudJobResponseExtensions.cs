/*
 * Turns a cloud job reply into an export request naming every unit and channel the job holds, with
 * no filtering. Null unit or channel lists become empty lists, so the request never holds null
 * collections.
 */
using System.Collections.Generic;
using System.Linq;
using dmsCloudService.ApiClient.Responses;
using dmsCloudService.Services.Requests;

namespace dmsCloudService.Services.Extensions
{
    public static class CloudJobResponseExtensions
    {
        /// <summary>
        /// Export request for all the units and channels of a cloud job
        /// </summary>
        public static ExportJobDataRequestApi ToApiRequest(this CloudJobResponse cloudJob)
        {
            // Ids, names and each channel's LastProcessed value are copied unchanged; local DmsId
            // values and unit names are not carried over.
            return new ExportJobDataRequestApi()
            {
                Id = cloudJob.Id,
                Identifier = cloudJob.Identifier,
                Name = cloudJob.Name,
                StartTime = cloudJob.StartTime,
                StopTime = cloudJob.StopTime,
                Units = (cloudJob.Units ?? new List<CloudUnitResponse>()).Select(u => new ExportUnitRequestApi()
                {
                    Id = u.Id,
                    Connection = u.Connection,
                    Channels = (u.Channels ?? new List<CloudChannelResponse>()).Select(c => new ExportChannelRequestApi()
                    {
                        Id = c.Id,
                        Name = c.Name,
                        LastProcessed = c.LastProcessed
                    }).ToList()
                }).ToList()
            };
        }
    }
}
