/*
 * Reports the database size in bytes using a dialect-specific query chosen by DbType and read as
 * one nullable long. The MySQL query sums data and index length over the tables of the
 * cloudexportdb schema.
 */
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.DBLayer.Repositories;

public class DbInfoRepository : Repository, IDbInfoRepository
{
    public DbInfoRepository(string connectionString) : base(connectionString) { }

	/// <summary>
	/// Counts only pages in use: 1000 pages with 100 free pages and a 4096-byte page size give 900
	/// × 4096 = 3,686,400 bytes.
	/// </summary>
	const string GET_DB_SIZE_SQLITE = @"SELECT 
            SUM((page_count - freelist_count) * page_size) AS 'UsedPagesSize' 
            FROM 
            pragma_freelist_count,
            pragma_page_count, 
            pragma_page_size";

	const string GET_DB_SIZE_MYSQL = @"SELECT SUM(data_length + index_length) AS 'DatabaseSizeInBytes'
            FROM information_schema.TABLES
            WHERE table_schema = 'cloudexportdb'";

	private string DbSizeQuery
	{
		get
		{
			switch (DbType)
			{
				case DatabaseTypes.MySQL:
					{
						return GET_DB_SIZE_MYSQL;
					}
				case DatabaseTypes.SQLite:
					{
						return GET_DB_SIZE_SQLITE;
					}
				default:
					throw new NotImplementedException();
			}
		}
	}

    public async Task<long?> GetDbSizeBytesAsync()
	{
		return await ReadAsyncFirstOrDefault<long?>(DbSizeQuery);
	}
}
