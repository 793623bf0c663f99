/*
 * Reads rows from the jobproperties table, either the non-deleted properties of a job or those
 * modified after a given Unix time, by building the SQL text and passing it to
 * Repository.ReadAsync.
 */
namespace CloudExport.DBLayer.Repositories
{
    using CloudExport.DBLayer.Entities;
    using CloudExport.DBLayer.Repositories.Interfaces;
    using System.Threading.Tasks;

    public class JobPropertiesRepository : Repository, IJobPropertiesRepository
    {
        public JobPropertiesRepository(string connectionString) : base(connectionString)
        {  }

        /// <summary>
        /// Both values are written into the SQL text, so jobId 4 and 1700 give "... JobId = 4 AND
        /// ModificationDateTime &gt; 1700".
        /// </summary>
        private string GetNewerByJobId(int jobId, long lastProcessedDateTimeUnix)
        {
            string query = $"SELECT * FROM jobproperties WHERE JobId = {jobId} AND ModificationDateTime > {lastProcessedDateTimeUnix}";
            return query;
        }

        private string ReadJobPrepertiesQuery(int? jobId = null)
        {
            // With no jobId the filter uses a subquery for the highest job Id, so the properties
            // of that job are read; with 7 it reads "JobId = 7 AND IsDeleted = 0".
            string predicateJob = jobId.HasValue ? $@"{jobId}" : @"(SELECT MAX(Id) FROM jobs)";
            return @"SELECT * FROM jobproperties WHERE JobId = " + $"{predicateJob}" + @" AND IsDeleted = 0";
        }

        public async Task<IEnumerable<JobProperty>> ReadJobProperties(int? jobId = null)
        {
            return await this.ReadAsync<JobProperty>(ReadJobPrepertiesQuery(jobId));
        }

        public async Task<IEnumerable<JobProperty>> GetNewerByJobIdentifier(int jobId, long lastProcessedDateTime)
        {
            return await this.ReadAsync<JobProperty>(GetNewerByJobId(jobId, lastProcessedDateTime));
        }

    }
}
