/*
 * Declares reading a job's properties after an id or newer than a modification time, reading one
 * by id, and inserting or updating one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IJobPropertyRepository
    {
        /// <summary>
        /// When the caller gives no lastProcessedId, it defaults to 0.
        /// </summary>
        Task<IEnumerable<JobProperty>> GetByJobIdentifier(string jobIdentifier, int lastProcessedId = 0);

        Task<IEnumerable<JobProperty>> GetNewerByJobIdentifier(string jobIdentifier, DateTime lastProcessedDateTime);

        Task<JobProperty> GetJobPropertyByJobIdentifierAndId(string jobIdentifier, int jobPropertyId);

        /// <summary>
        /// Internal and deleted arrive as plain bools, although JobProperty holds them as nullable.
        /// The UTC modification time is always given.
        /// </summary>
        Task InsertJobProperty(string jobIdentifier, string propertyName, string propertyValue, string propertyKey,
            bool isInternal, bool isDeleted, DateTime modificationDateTimeUtc);

        /// <summary>
        /// Takes the same fields as InsertJobProperty, plus the id of the row to change.
        /// </summary>
        Task UpdateJobProperty(string jobIdentifier, int id, string propertyName, string propertyValue, string propertyKey,
            bool isInternal, bool isDeleted, DateTime modificationDateTimeUtc);
    }
}
