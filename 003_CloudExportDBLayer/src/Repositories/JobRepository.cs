/*
 * Reads and counts rows of the jobs table. Each method picks one fixed SQL string and hands it to
 * ReadAsync or ReadAsyncFirstOrDefault from Repository, which return null or default on any
 * failure. Most queries keep only DeletingState = 0 rows, matching DeletingStates.None, and a null
 * StopTime marks a live job while a set StopTime marks a completed one.
 */
namespace CloudExport.DBLayer.Repositories
{
    using CloudExport.DBLayer.Entities;
    using CloudExport.DBLayer.Repositories.Interfaces;
    using System.Threading.Tasks;

    public class JobRepository : Repository, IJobRepository
    {
        /// <summary>
        /// This query and the next three ignore DeletingState, so they also return jobs that are
        /// being deleted or are deleted.
        /// </summary>
        private const string READ_JOB_LIST_ALL = "SELECT * FROM jobs";

        private const string JOB_COUNT_ALL = "SELECT Count(*) FROM jobs";

        /// <summary>
        /// The {0} placeholder is filled by string.Format in ReadJobById, so id 12 gives "... WHERE
        /// Id = 12".
        /// </summary>
        private const string READ_JOB_BY_ID = "SELECT * FROM jobs WHERE Id = {0}";

        private const string READ_JOB_LIST_ALL_WTIHOUT_STOP_TIME = "SELECT * FROM jobs WHERE StopTime IS NULL";

        private const string JOB_COUNT = "SELECT Count(*) FROM jobs WHERE DeletingState = 0";

        private const string READ_JOB_LIST = "SELECT * FROM jobs WHERE DeletingState = 0";

        private const string READ_NEWER_JOB_LIST_WTIHOUT_STOP_TIME = "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NULL AND StartTime >= @dateTimeUtc";

        /// <summary>
        /// Strict &lt; here and &gt;= in READ_JOB_LIST_NEWER_THAN split completed jobs at the
        /// cutoff with no overlap: a job stopped exactly at the cutoff counts as newer.
        /// </summary>
        private const string READ_JOB_LIST_OLDER_THAN = "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NOT NULL AND StopTime < @dateTimeUtc";

        private const string READ_JOB_LIST_NEWER_THAN = "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NOT NULL AND StopTime >= @dateTimeUtc";

        private const string READ_JOB_LIST_COMPLETED = "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NOT NULL";

        /// <summary>
        /// State 1 is DeletingStates.Deleting.
        /// </summary>
        private const string READ_JOB_LIST_TO_DELETE = "SELECT * FROM jobs WHERE DeletingState = 1";

        public JobRepository(string connectionString) : base(connectionString)
        {  }

        public async Task<int?> JobCountAll()
        {
            // Reads the count into int?, so a failed read yields null instead of 0.
            return await this.ReadAsyncFirstOrDefault<int?>(JOB_COUNT_ALL);
        }

        public async Task<IEnumerable<Job>> ReadJobListAll()
        {
            return await this.ReadAsync<Job>(READ_JOB_LIST_ALL);
        }

        public async Task<Job?> ReadJobById(int id)
        {
            return await this.ReadAsyncFirstOrDefault<Job>(string.Format(READ_JOB_BY_ID, id));
        }

        public async Task<IEnumerable<Job>> ReadAllJobsWithoutStopTime()
        {
            return await this.ReadAsync<Job>(READ_JOB_LIST_ALL_WTIHOUT_STOP_TIME);
        }

        public async Task<int?> JobCount()
        {
            return await this.ReadAsyncFirstOrDefault<int?>(JOB_COUNT);
        }

        public async Task<IEnumerable<Job>> ReadJobList()
        {
            return await this.ReadAsync<Job>(READ_JOB_LIST);
        }

        public async Task<IEnumerable<Job>> ReadJobListOlderThan(DateTime dateTimeUtc)
        {
            return await this.ReadAsync<Job>(READ_JOB_LIST_OLDER_THAN, new
            {
                dateTimeUtc = dateTimeUtc
            });
        }

        /// <summary>
        /// Returns jobs with no StopTime that started at or after the cutoff and are not marked for
        /// deletion.
        /// </summary>
        public async Task<IEnumerable<Job>> ReadNewLiveJobs(DateTime dateTimeUtc)
        {
            return await this.ReadAsync<Job>(READ_NEWER_JOB_LIST_WTIHOUT_STOP_TIME, new
            {
                dateTimeUtc = dateTimeUtc
            });
        }

        public async Task<IEnumerable<Job>> ReadJobListNewerThan(DateTime dateTimeUtc, bool isAsc = true)
        {
            // When isAsc is true the chosen query has no ORDER BY clause; when false the same
            // filter is used with rows ordered by StartTime, newest first.
            string orderBy = isAsc ? READ_JOB_LIST_NEWER_THAN : "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NOT NULL AND StopTime >= @dateTimeUtc ORDER BY StartTime DESC";
            return await this.ReadAsync<Job>(orderBy, new
            {
                dateTimeUtc = dateTimeUtc
            });
        }

        public async Task<IEnumerable<Job>> ReadJobListCompleted(bool isAsc = true)
        {
            // Same isAsc choice as ReadJobListNewerThan, without the time filter.
            string orderBy = isAsc ? READ_JOB_LIST_COMPLETED : "SELECT * FROM jobs WHERE DeletingState = 0 AND StopTime IS NOT NULL ORDER BY StartTime DESC";
            return await this.ReadAsync<Job>(orderBy);
        }

        public async Task<IEnumerable<Job>> ReadJobListToDelete()
        {
            return await this.ReadAsync<Job>(READ_JOB_LIST_TO_DELETE);
        }
    }
}
