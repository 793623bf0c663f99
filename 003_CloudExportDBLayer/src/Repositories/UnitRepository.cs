/*
 * Reads rows from the units table, either all units of a job or the unit with the highest Id for a
 * given Connection value.
 */
namespace CloudExport.DBLayer.Repositories
{
    using CloudExport.DBLayer.Entities;
    using CloudExport.DBLayer.Repositories.Interfaces;
    using System.Threading.Tasks;

    public class UnitRepository : Repository, IUnitRepository
    {
        private string ReadUnitListQuery(int? jobId = null)
        {
            // With no jobId the filter targets the highest job Id, so that job's units are read;
            // jobId 3 is written into the SQL text as "JobId = 3".
            string predicateJob = jobId.HasValue ? $@"{jobId}" : @"(SELECT MAX(Id) FROM jobs)";
            return @"SELECT * FROM units WHERE JobId = " + $"{predicateJob}";
        }


        private string ReadUnitByConnectionQuery()
        {
            // Ordering by Id descending with limit 1 keeps the match with the highest Id; the
            // connection is a bound parameter, and null comes back when nothing matches or the
            // read fails.
            return @"SELECT * FROM units WHERE Connection = @connection order by Id desc limit 1";
        }

        public UnitRepository(string connectionString) : base(connectionString)
        {  }

        public async Task<IEnumerable<Unit>> ReadUnitList(int? jobId = null)
        {
            return await this.ReadAsync<Unit>(ReadUnitListQuery(jobId));
        }

        public async Task<Unit?> ReadUnitByConnection(string connection)
        {
            return await this.ReadAsyncFirstOrDefault<Unit>(ReadUnitByConnectionQuery(), new { connection });
        }
    }
}
