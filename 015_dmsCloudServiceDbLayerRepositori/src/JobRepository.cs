/*
 * Reads and writes the shared JobList table, which holds one row per job. Most reads return only
 * jobs whose DataTablesExist text contains "true" and whose StartDateTime is set;
 * GetJobByIdentifierOnly and GetLiveJobs do not check DataTablesExist. Inserts mark every new job
 * as a primary server with tables present, and updates record the stop time, the table flag and
 * the data size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class JobRepository : Repository, IJobRepository
    {
        /// <summary>
        /// The filter treats DataTablesExist as text and matches any value containing true.
        /// </summary>
        private const string GetAllJobsSql = "select * from [dbo].[JobList] " +
                                             "where DataTablesExist like '%true%' and StartDateTime is not null";
        private const string GetNewerJobsByIdentifierSql = "select * from [dbo].[JobList] " +
                                                           "where DataTablesExist like '%true%' and " +
                                                           "StartDateTime is not null and " +
                                                           "StartDateTime is not null and " +
                                                           "Identifier > @Identifier";
        private const string GetAllJobsOrderByDescSql = "select * from [dbo].[JobList] " +
                                                        "where DataTablesExist like '%true%' and StartDateTime is not null " +
                                                        "order by ID desc";

        private const string GetJobsByIdentifiersOrderByDescSql = "select * from [dbo].[JobList] " +
                                                                  "where DataTablesExist like '%true%' and Identifier in @Identifiers and " +
                                                                  "StartDateTime is not null " +
                                                                  "order by ID desc";

        private const string GetJobByIdentifierSql = "select * from [dbo].[JobList] " +
                                                     "where [Identifier] = @Identifier and DataTablesExist like '%true%' " +
                                                     "and StartDateTime is not null";

        private const string GetJobByIdentifierOnlySql = "select * from [dbo].[JobList] " +
                                                         "where [Identifier] = @Identifier";

        /// <summary>
        /// A live job has started but not yet stopped; this query does not look at DataTablesExist.
        /// </summary>
        private const string GetLiveJobsSql = "select * from [dbo].[JobList] " +
                                                "where StartDateTime is not null and StopDateTime is null";

        /// <summary>
        /// Slots: {0} start time literal or NULL, {1} stop time, {2} connected unit count inside an
        /// N'' literal, {3} job type as an integer. RoleInSystem, DataSize_kB and DataTablesExist
        /// get fixed values.
        /// </summary>
        private const string InsertJobSql = @"
            insert into [dbo].[JobList]
            ([Identifier],[Name],[StartDateTime],[StopDateTime],[RoleInSystem],[ConnectedUnits],[DataSize_kB],[DataTablesExist],[JobType])
            values
            (@Identifier, @Name, {0}, {1},'PrimaryServer', N'{2}', 1, 'True', {3});";

        /// <summary>
        /// {0} is a quoted stop time or NULL, {1} is True or False, and {2} is the size in kB.
        /// </summary>
        private const string UpdateJobSql = @"
            update [dbo].[JobList]
            set [StopDateTime] = {0}, [DataTablesExist] = '{1}', [DataSize_kB] = {2}
            where Identifier = @Identifier";

        public JobRepository(string connectionString) : base(connectionString)
        {
        }

        public async Task<IEnumerable<Job>> GetAllJobs()
        {
            return await LoadCollectionAsync<Job>(GetAllJobsSql);
        }

        public async Task<Job?> GetJobByIdentifier(string jobIdentifier)
        {
            // Returns null both when no row has the identifier and when the row exists but fails
            // the table or start-time filter.
            return await LoadSingleAsync<Job?>(GetJobByIdentifierSql, new { Identifier = jobIdentifier });
        }

        public async Task<Job?> GetJobByIdentifierOnly(string jobIdentifier)
        {
            // Unlike GetJobByIdentifier, this finds the row whatever DataTablesExist or
            // StartDateTime hold.
            return await LoadSingleAsync<Job?>(GetJobByIdentifierOnlySql, new { Identifier = jobIdentifier });
        }

        public async Task<IEnumerable<Job>> GetNewerJobsByIdentifier(string jobIdentifier)
        {
            return await LoadCollectionAsync<Job>(GetNewerJobsByIdentifierSql,
                new { Identifier = jobIdentifier });
        }

        public async Task<IEnumerable<Job>> GetAllJobsDescendingOrder()
        {
            return await LoadCollectionAsync<Job>(GetAllJobsOrderByDescSql);
        }

        public async Task<IEnumerable<Job>> GetJobsByIdentifiersDescendingOrder(IEnumerable<string> jobIdentifiers)
        {
            // The sequence is copied into a list once, and Dapper then expands that list into the
            // in clause.
            var parameters = jobIdentifiers.ToList();

            return await LoadCollectionAsync<Job>(GetJobsByIdentifiersOrderByDescSql, new { Identifiers = parameters });
        }

        public async Task<IEnumerable<Job>> GetLiveJobs()
        {
            return await LoadCollectionAsync<Job>(GetLiveJobsSql);
        }

        public async Task InsertJob(string identifier, string name, DateTime? startDateTime, int connectedUnits, JobType jobType)
        {
            // StopDateTime is NULL for every new job, and a missing start time is also written as
            // NULL, which keeps the job out of every read that requires StartDateTime.
            var sql = string.Format(InsertJobSql,
                startDateTime.HasValue ? $"'{startDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff")}'" : "NULL", "NULL",
                connectedUnits, (int)jobType);

            await ExecuteAsync(sql, new { Identifier = identifier ?? string.Empty, Name = name ?? string.Empty });
        }

        public async Task UpdateJob(string identifier, DateTime? stopDateTime = null, bool dataTablesExist = true,
            double? dataSizeKb = null)
        {
            // A null stopDateTime writes NULL, so calling UpdateJob with its defaults clears an
            // earlier stop time and a started job shows up in GetLiveJobs again.
            var stopDateTimeSql =
                stopDateTime.HasValue ? $"'{stopDateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff")}'" : "NULL";

            // A missing size is written as 1, the same value InsertJob uses; the invariant culture
            // keeps a dot, so 12.5 is written as 12.5.
            var sql = string.Format(UpdateJobSql, stopDateTimeSql, 
                dataTablesExist ? "True" : "False", dataSizeKb.HasValue ? $"{dataSizeKb.Value.ToString(CultureInfo.InvariantCulture)}" : "1");

            await ExecuteAsync(sql, new { Identifier = identifier ?? string.Empty });
        }
    }
}
