/*
 * Declares reads of the job list: all jobs, one by identifier, newer ones, live ones, or in
 * descending order. It also declares inserting and updating a job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IJobRepository
    {
        Task<IEnumerable<Job>> GetAllJobs();

        Task<Job> GetJobByIdentifier(string jobIdentifier);

        Task<Job> GetJobByIdentifierOnly(string jobIdentifier);

        Task<IEnumerable<Job>> GetNewerJobsByIdentifier(string jobIdentifier);

        Task<IEnumerable<Job>> GetAllJobsDescendingOrder();

        Task<IEnumerable<Job>> GetJobsByIdentifiersDescendingOrder(IEnumerable<string> jobIdentifiers);

        Task<IEnumerable<Job>> GetLiveJobs();

        /// <summary>
        /// connectedUnits is an int here, while Job.ConnectedUnits is a string.
        /// </summary>
        Task InsertJob(string identifier, string name, DateTime? startDateTime, int connectedUnits, JobType jobType);

        /// <summary>
        /// Only the identifier is required. dataTablesExist is a bool here, while
        /// Job.DataTablesExist is a string.
        /// </summary>
        Task UpdateJob(string identifier, DateTime? stopDateTime = null, bool dataTablesExist = true, double? dataSizeKb = null);
    }
}
