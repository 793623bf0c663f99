/*
 * Reads channel measurements by building SQL text and passing it to the base Repository read
 * helpers, choosing the dialect from DbType. The job-based methods first resolve the channel ids
 * of a job, optionally narrowed to one unit, and then fetch the newest row of each channel. On
 * SQLite that newest-row query only considers rows within 120 seconds of the most recent timestamp
 * among the requested channels. Ids and bounds are interpolated into the SQL text as numbers, not
 * bound as parameters.
 */
using CloudExport.DBLayer.Entities;
using CloudExport.DBLayer.Repositories.Interfaces;

namespace CloudExport.DBLayer.Repositories;

public class ChannelDataRepository : Repository, IChannelDataRepository
{
	public ChannelDataRepository(string connectionString) : base(connectionString) { }

	/// <summary>
	/// The inner query keeps a channel's newest timestamp only if it is later than the overall
	/// newest minus maxSeconds*1000. For example, with 120 seconds and an overall newest of
	/// 1,000,000, the cutoff is 880,000, so a channel whose last row is at 870,000 is left out.
	/// Joining back on both id and timestamp returns every row that shares a channel's newest
	/// timestamp, and the joins to channels and units add names and UIds.
	/// </summary>
	private string ReadLastValuesByChannelIdsAndTimeRangeQuerySqlite(IEnumerable<int> channelIds, int maxSeconds)
	{
		string ids = string.Join(',', channelIds);

		string sql = @$"SELECT u.Name as UnitName, u.UId as UnitUId, c.Id, c.UnitId, c.ChannelUId, cd.ChannelId, c.Name, c.Unit, cd.Timestamp, cd.Value
                    FROM (
                        SELECT ChannelId, MAX(Timestamp) AS MaxTimestamp
                        FROM channeldata
                        WHERE ChannelId IN ({ids})
                        AND Timestamp > (
                            SELECT MAX(Timestamp) - ({maxSeconds * 1000})
                            FROM channeldata
                            WHERE ChannelId IN ({ids})
                        )
                        GROUP BY ChannelId
                    ) AS cd1
                    JOIN channeldata cd ON cd1.ChannelId = cd.ChannelId AND cd1.MaxTimestamp = cd.Timestamp
                    JOIN channels c ON cd.ChannelId = c.Id
                    JOIN units u ON c.UnitId = u.Id;";
		return sql;
	}

	/// <summary>
	/// This query has no time window, so it returns each channel's newest row however old it is.
	/// </summary>
	private string ReadLastValuesByChannelIdsQueryMysql(IEnumerable<int> channelIds)
	{
		string ids = string.Join(',', channelIds);

		return @$"SELECT u.Name as UnitName, u.UId as UnitUId, c.Id, c.UnitId, c.ChannelUId, cd.ChannelId, c.Name, c.Unit, cd.Timestamp, cd.Value
                    FROM (
                        SELECT ChannelId, MAX(Timestamp) AS MaxTimestamp
                        FROM channeldata
                        WHERE ChannelId IN ({ids})
                        GROUP BY ChannelId
                    ) AS cd1
                    JOIN channeldata cd ON cd1.ChannelId = cd.ChannelId AND cd1.MaxTimestamp = cd.Timestamp
                    JOIN channels c ON cd.ChannelId = c.Id
                    JOIN units u ON c.UnitId = u.Id;";
	}

	private string ReadLastValuesByChannelIdsQuery(IEnumerable<int> channelIds)
	{
		switch (DbType)
		{
			case DatabaseTypes.MySQL:
			{
				return ReadLastValuesByChannelIdsQueryMysql(channelIds);
			}
			case DatabaseTypes.SQLite:
			{
				// The 120-second window applies only to SQLite reads.
				return ReadLastValuesByChannelIdsAndTimeRangeQuerySqlite(channelIds, 120);
			}
			default:
				throw new NotImplementedException();
		}
	}

	private string ReadChannelIdsByJobAndUnitQuery(int? jobId = null, int? unitId = null)
	{
		// Without a jobId, the job with the highest Id is used. The unit filter is appended only
		// when unitId has a value.
		string jobIdWhereParameter = jobId.HasValue ? $"{jobId}" : @$"(SELECT MAX(Id) FROM jobs)";
		string unitIdWhereParameter = unitId.HasValue ? $" AND u.Id = {unitId}" : string.Empty;
		string sql = @$"SELECT c.Id as ChannelId
                FROM channels c
                JOIN units u ON c.UnitId = u.Id
                JOIN jobs j ON u.JobId = j.Id
                WHERE j.Id = {jobIdWhereParameter}" + unitIdWhereParameter;
		return sql;
	}
	
	/// <summary>
	/// The lower bound is exclusive and the upper bound inclusive, so consecutive windows such as
	/// (a,b] and (b,c] never return the same row twice. The bounds must use the same unit as the
	/// stored Timestamp values.
	/// </summary>
	private string ReadDataByChannelIdsAndIntervalQuery(IEnumerable<int> channelIds, long from, long to)
	{
		string ids = string.Join(',', channelIds);

		return @$"
                SELECT * FROM channeldata cd
                WHERE cd.ChannelId IN ({ids}) AND cd.Timestamp > {from} AND cd.Timestamp <= {to};";
	}

	public async Task<ChannelData> ReadLastValueByChannelId(int channelId)
	{
		// With a single id, the SQLite window can never exclude the channel, because that
		// channel's newest row defines the cutoff.
		return await ReadAsyncFirstOrDefault<ChannelData>(ReadLastValuesByChannelIdsQuery([channelId]));
	}

	public async Task<IEnumerable<ChannelData>> ReadLastValuesByChannelIds(IEnumerable<int> channelIds)
	{
		// Null input gives null and an empty list gives an empty sequence without querying, so no
		// SQL with an empty IN list is ever built.
		if (channelIds == null) return null;
		if (!channelIds.Any()) return Enumerable.Empty<ChannelData>();
		return await ReadAsync<ChannelData>(ReadLastValuesByChannelIdsQuery(channelIds));
	}

	public async Task<IEnumerable<int>> ReadChannelIdsByJobAndUnitIds(int? jobId = null, int? unitId = null)
	{
		return await ReadAsync<int>(ReadChannelIdsByJobAndUnitQuery(jobId, unitId));
	}

	public async Task<IEnumerable<ChannelData>> ReadLastValuesByJobAndUnitIds(int? jobId = null, int? unitId = null)
	{
		var channelsIds = await ReadChannelIdsByJobAndUnitIds(jobId, unitId);
		// A job or unit with no channels yields an empty id list, which the next call turns into
		// an empty result.
		return channelsIds is not null ? await ReadLastValuesByChannelIds(channelsIds): null;
	}

	public async Task<DateTime?> ReadMaxTimestampByJobId(int? jobId = null)
	{
		var channelsIds = await ReadChannelIdsByJobAndUnitIds(jobId);
		// The result is the latest timestamp across all channels' newest rows. It is null when the
		// job has no channels or when no row has a timestamp.
		if (channelsIds != null && channelsIds.Count() > 0)
		{
			var data = await ReadLastValuesByChannelIds(channelsIds);
			var timestamp = data?.Max(x => x?.TimestampUtc);
			return timestamp;
		}
		return null;
	}

	public async Task<IEnumerable<ChannelData>> ReadChannelDataByChannelIdsAndInterval(IEnumerable<int> channelIds, long from, long to)
	{
		return await ReadAsync<ChannelData>(ReadDataByChannelIdsAndIntervalQuery(channelIds, from, to));
	}
}
