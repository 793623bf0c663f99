/*
 * Reads, inserts and updates rows of a job's properties table, named job identifier +
 * "_JobProperties". Its list reads are guarded by an existence check on sys.Tables and filter
 * either by ID or by ModificationDateTimeUTC. Writes put the flags and the timestamp into the SQL
 * text and bind the three text fields as parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.Common.Providers;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class JobPropertyRepository : Repository, IJobPropertyRepository
    {
        /// <summary>
        /// Slots: {0} escaped job identifier, {1} Internal bit, {2} IsDeleted bit, {3} modification
        /// time; the text columns come from the @-parameters.
        /// </summary>
        private const string InsertJobPropertySql = @"
            INSERT INTO [dbo].[{0}_JobProperties]
            ([Property_Name]
            ,[Property_Value]
            ,[Property_Key]
            ,[Internal]
            ,[IsDeleted]
            ,[ModificationDateTimeUTC])
            values
            (@PropertyName, @PropertyValue, @PropertyKey, {1}, {2}, '{3}');";

        /// <summary>
        /// {1} is the row Id for the where clause, so each later slot is one higher than in the
        /// insert template.
        /// </summary>
        private const string UpdateJobPropertySql = @"
            update [dbo].[{0}_JobProperties]
            set [Property_Name] = @PropertyName,
                [Property_Value] = @PropertyValue,
                [Property_Key] = @PropertyKey,
                [Internal] = {2},
                [IsDeleted] = {3},
                [ModificationDateTimeUTC] = '{4}'
            where Id = {1}";

        public JobPropertyRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// The default lastProcessedId of 0 returns all rows; passing the highest ID already seen
        /// returns only later ones.
        /// </summary>
        public async Task<IEnumerable<JobProperty>> GetByJobIdentifier(string jobIdentifier, int lastProcessedId = 0)
        {
            var sql = $"IF EXISTS(SELECT 1 FROM sys.Tables WHERE  Name = @TableName AND Type = N'U') BEGIN " +
                      $"select * from [{EscapeIdentifier(jobIdentifier)}_JobProperties] " +
                      $"where ID > '{lastProcessedId}' " +
                      $"END";

            // TableName carries the raw, unescaped name because it is compared with the catalog
            // name rather than used as an identifier.
            return await LoadCollectionAsync<JobProperty>(sql, new { TableName = $"{jobIdentifier}_JobProperties" });
        }

        /// <summary>
        /// Returns properties modified strictly after lastProcessedDateTime; rows whose
        /// ModificationDateTimeUTC is NULL never match the comparison.
        /// </summary>
        public async Task<IEnumerable<JobProperty>> GetNewerByJobIdentifier(string jobIdentifier,
            DateTime lastProcessedDateTime)
        {
            var sql = $"IF EXISTS(SELECT 1 FROM sys.Tables WHERE  Name = @TableName AND Type = N'U') BEGIN " +
                      $"select * from [{EscapeIdentifier(jobIdentifier)}_JobProperties] " +
                      $"where ModificationDateTimeUTC > '{DateTimeProvider.Format(lastProcessedDateTime)}' " +
                      $"END";

            return await LoadCollectionAsync<JobProperty>(sql, new { TableName = $"{jobIdentifier}_JobProperties" });
        }

        /// <summary>
        /// A missing Id gives null, and duplicates cannot occur because ID is the primary key of
        /// the table created in ImportRepository.
        /// </summary>
        public async Task<JobProperty?> GetJobPropertyByJobIdentifierAndId(string jobIdentifier, int jobPropertyId)
        {
            var sql = $"select * from {$"[{EscapeIdentifier(jobIdentifier)}_JobProperties]"} " +
                      $"where Id = {jobPropertyId}";

            return await LoadSingleAsync<JobProperty?>(sql);
        }

        public async Task InsertJobProperty(string jobIdentifier, string propertyName, string propertyValue, string propertyKey,
            bool isInternal, bool isDeleted, DateTime modificationDateTimeUtc)
        {
            // The booleans become 1 or 0, and the timestamp is written with millisecond precision.
            var sql = string.Format(InsertJobPropertySql, EscapeIdentifier(jobIdentifier),
                isInternal ? 1 : 0, isDeleted ? 1 : 0,
                modificationDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"));

            // Null text values are stored as empty strings rather than NULL.
            await ExecuteAsync(sql, new
            {
                PropertyName = propertyName ?? string.Empty,
                PropertyValue = propertyValue ?? string.Empty,
                PropertyKey = propertyKey ?? string.Empty
            });
        }

        public async Task UpdateJobProperty(string jobIdentifier, int id, string propertyName, string propertyValue, string propertyKey,
            bool isInternal, bool isDeleted, DateTime modificationDateTimeUtc)
        {
            // Applies the same conversions as InsertJobProperty, with id placed in slot {1}.
            var sql = string.Format(UpdateJobPropertySql, EscapeIdentifier(jobIdentifier), id,
                isInternal ? 1 : 0, isDeleted ? 1 : 0,
                modificationDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"));

            await ExecuteAsync(sql, new
            {
                PropertyName = propertyName ?? string.Empty,
                PropertyValue = propertyValue ?? string.Empty,
                PropertyKey = propertyKey ?? string.Empty
            });
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
