/*
 * Reads and writes rows of per-unit data tables. Each table name comes from GetDataTableName(job
 * identifier, unit connection), and each table has [ID] and [DateTime] columns plus, per channel,
 * a value column and a second column named with ModifiedSuffix. Readers group channels by table
 * through GroupByTable, so one query serves all channels of a table, and the grouped index lists
 * put the results back in channel order. Writers either build INSERT text for ExecuteQueries to
 * run in batches inside a transaction, or call AddOrUpdatePointInDatabase for a parameterised
 * write by ID. Every method opens its own connection with Open. Most catch failures, Log them and
 * return false, 0, -1 or empty results; ReadDateTime and ReadLine let exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    public partial class DB
    {
        /// <summary>
        /// Channels grouped by data table, in the order of their first channel
        /// </summary>
        private static List<KeyValuePair<string, List<int>>> GroupByTable(List<ChannelViewType> channels)
        {
            // A list of pairs keeps tables in first-seen order. For example, channels A in T1, B
            // in T2 and C in T1 give [(T1,[0,2]),(T2,[1])], where the numbers are indexes into
            // channels.
            List<KeyValuePair<string, List<int>>> tables = new List<KeyValuePair<string, List<int>>>();
            for (int i = 0; i < channels.Count; i++)
            {
                string table = GetDataTableName(channels[i].identifier, channels[i].unitConnection);
                int t = tables.FindIndex(x => x.Key == table);
                if (t == -1) tables.Add(new KeyValuePair<string, List<int>>(table, new List<int>() { i }));
                else tables[t].Value.Add(i);
            }
            return tables;
        }

        private static string Column(ChannelViewType channel, bool modified)
        {
            return Q(channel.channelName + (modified ? ModifiedSuffix : ""));
        }

        private static string Columns(List<ChannelViewType> channels, List<int> indexes, bool modified)
        {
            return string.Join(",", indexes.Select(i => Column(channels[i], modified)));
        }

        /// <summary>
        /// ISNULL turns the MAX of an empty table into -1, because a DBNull result would not
        /// convert to int.
        /// </summary>
        private int TopId(SqlConnection connection, string table)
        {
            using (SqlCommand command = Command(connection, "SELECT ISNULL(MAX([ID]), -1) FROM " + Q(table)))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Column list for AddOrUpdatePointInDatabase; with modified each channel also gets its modified-value column
        /// </summary>
        public string PrepareChannelNamesString(List<string> channelNames, bool modified)
        {
            // Each name is followed directly by its modified column. For A and B this gives
            // [A],[A+suffix],[B],[B+suffix], and AddOrUpdatePointInDatabase relies on that pairing
            // when it maps column c to data[c / 2].
            List<string> columns = new List<string>();
            foreach (string name in channelNames)
            {
                columns.Add(Q(name));
                if (modified) columns.Add(Q(name + ModifiedSuffix));
            }
            return string.Join(",", columns);
        }

        /// <summary>
        /// Time and values of a data row as text (invariant culture, NULL for a missing value)
        /// </summary>
        public string PrepareDataString(DateTime dateTime, float[] data)
        {
            // Unlike PrepareSQLInsertQuery, this gives one value per channel with no modified
            // copy; the DateTime comes first, quoted.
            return "'" + DateTimeFunction.ConvertToSqlFormat(dateTime) + "'" + string.Concat(data.Select(v => "," + SqlNumber(v)));
        }

        private static string SqlNumber(float value)
        {
            // The "R" format keeps a float's full precision, and the invariant culture always
            // writes '.'. NaN and infinity have no SQL literal, so they become NULL.
            return float.IsNaN(value) || float.IsInfinity(value) ? "NULL" : value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An INSERT of one data row (value and modified value of each channel) for ExecuteQueries
        /// </summary>
        public string PrepareSQLInsertQuery(string table, DateTime dateTime, float[] data, string[] channelNames)
        {
            string columns = "[DateTime]";
            string values = "'" + DateTimeFunction.ConvertToSqlFormat(dateTime) + "'";
            // The loop stops at the shorter of the name and data arrays. Each value goes into both
            // the value column and the modified column, so the two start out equal. For example,
            // names [P] and data [1.5] give ([DateTime],[P],[P+suffix]) VALUES ('…',1.5,1.5).
            for (int i = 0; i < channelNames.Length && i < data.Length; i++)
            {
                columns += "," + Q(channelNames[i]) + "," + Q(channelNames[i] + ModifiedSuffix);
                values += "," + SqlNumber(data[i]) + "," + SqlNumber(data[i]);
            }
            return "INSERT INTO " + Q(table) + " (" + columns + ") VALUES (" + values + ")";
        }

        /// <summary>
        /// Runs up to maxCount queries from start in one transaction; returns how many ran (0 on failure)
        /// </summary>
        public int ExecuteQueries(List<string> queries, int start, int maxCount)
        {
            // The count is clipped to the queries left. For example, 25 queries, start 20 and
            // maxCount 10 run 5; a start at or past the end returns 0 without connecting.
            int count = Math.Min(maxCount, queries.Count - start);
            if (count <= 0) return 0;
            try
            {
                using (SqlConnection connection = Open())
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // All queries share one transaction. If one fails, Commit is never reached and
                    // disposing the transaction rolls the batch back, so either every counted
                    // query is applied or none is; the caller can retry from the same start.
                    for (int i = start; i < start + count; i++)
                    {
                        using (SqlCommand command = new SqlCommand(queries[i], connection, transaction)) command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                return count;
            }
            catch (Exception ex)
            {
                Log("ExecuteQueries", ex);
                return 0;
            }
        }

        /// <summary>
        /// Writes a row with the given ID: updates it if it is there, else inserts it. The columns come from
        /// PrepareChannelNamesString; when they hold the modified-value columns too, each value goes into both.
        /// </summary>
        public bool AddOrUpdatePointInDatabase(int id, string channelNamesString, DateTime dateTime, float[] data, string table)
        {
            // Recovers each column name written in square brackets, counting a doubled ]] as part
            // of the name rather than its end.
            List<string> columns = Regex.Matches(channelNamesString ?? "", @"\[(?:[^\]]|\]\])*\]").Select(m => m.Value).ToList();
            // perValue is 2 when there are exactly twice as many columns as values, meaning each
            // value has a modified column. For example, 3 values and 6 columns send columns 0 and
            // 1 to data[0]. Any other ratio maps column c to data[c].
            int perValue = data.Length > 0 && columns.Count == 2 * data.Length ? 2 : 1;
            try
            {
                using (SqlConnection connection = Open())
                using (SqlCommand command = new SqlCommand("", connection))
                {
                    string set = "[DateTime] = @dt";
                    string insertColumns = "[ID],[DateTime]";
                    string insertValues = "@id,@dt";
                    // The second condition stops once the values run out, so extra columns are
                    // left unwritten.
                    for (int c = 0; c < columns.Count && c / perValue < data.Length; c++)
                    {
                        string p = "@v" + c;
                        float v = data[c / perValue];
                        // NaN and infinity are stored as database NULL.
                        command.Parameters.AddWithValue(p, float.IsNaN(v) || float.IsInfinity(v) ? (object)DBNull.Value : v);
                        set += "," + columns[c] + " = " + p;
                        insertColumns += "," + columns[c];
                        insertValues += "," + p;
                    }
                    command.Parameters.AddWithValue("@id", id);
                    command.Parameters.AddWithValue("@dt", dateTime);
                    string t = Q(table);
                    // One batch updates the row if the ID exists, otherwise inserts it.
                    // IDENTITY_INSERT is switched on only around the INSERT, so the given [ID] can
                    // be written explicitly.
                    command.CommandText = "IF EXISTS (SELECT 1 FROM " + t + " WHERE [ID] = @id) UPDATE " + t + " SET " + set + " WHERE [ID] = @id " +
                        "ELSE BEGIN SET IDENTITY_INSERT " + t + " ON; INSERT INTO " + t + " (" + insertColumns + ") VALUES (" + insertValues + "); SET IDENTITY_INSERT " + t + " OFF; END";
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("AddOrUpdatePointInDatabase", ex);
                return false;
            }
        }

        /// <summary>
        /// The newest row ID over the channels' data tables, -1 if they hold none
        /// </summary>
        public int ReadTheHighestId(List<ChannelViewType> channels)
        {
            // On failure, the largest ID found before the error is returned, or -1, so an error
            // cannot be told apart from empty tables.
            int highest = -1;
            try
            {
                using (SqlConnection connection = Open())
                    foreach (KeyValuePair<string, List<int>> table in GroupByTable(channels))
                        highest = Math.Max(highest, TopId(connection, table.Key));
            }
            catch (Exception ex)
            {
                Log("ReadTheHighestId", ex);
            }
            return highest;
        }

        /// <summary>
        /// Newest row ID of each channel's data table (-1 if empty), in channel order
        /// </summary>
        public bool TryReadTopIdsAllChannels(List<ChannelViewType> channels, out List<int> ids)
        {
            // The tops cache queries each table's MAX once, while still giving one entry per
            // channel. Channels of the same table get the same ID. If a read fails, ids keeps the
            // entries added so far and false is returned.
            ids = new List<int>();
            try
            {
                Dictionary<string, int> tops = new Dictionary<string, int>();
                using (SqlConnection connection = Open())
                {
                    foreach (ChannelViewType channel in channels)
                    {
                        string table = GetDataTableName(channel.identifier, channel.unitConnection);
                        if (!tops.TryGetValue(table, out int top)) tops[table] = top = TopId(connection, table);
                        ids.Add(top);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("TryReadTopIdsAllChannels", ex);
                return false;
            }
        }

        /// <summary>
        /// Newest row ID of each data table of the channels, added to ids
        /// </summary>
        public bool ReadTopIdsOnePerUnit(List<ChannelViewType> channels, ref List<int> ids)
        {
            // Entries are appended, not reset, one per distinct table in first-seen order, not one
            // per channel. Entries added before a failure stay in the list.
            try
            {
                using (SqlConnection connection = Open())
                    foreach (KeyValuePair<string, List<int>> table in GroupByTable(channels))
                        ids.Add(TopId(connection, table.Key));
                return true;
            }
            catch (Exception ex)
            {
                Log("ReadTopIdsOnePerUnit", ex);
                return false;
            }
        }

        /// <summary>
        /// The next row after lastId: recordId is the lowest next ID over the channels' data tables; a channel
        /// whose table has no row with that ID gets NaN. Values are in channel order; highestId is the newest ID.
        /// False if there is no newer row or the read failed.
        /// </summary>
        public bool ReadDataLineAllChannels(int lastId, List<ChannelViewType> channels, bool modified, out List<float> data, out DateTime dateTime, out int recordId, out int highestId)
        {
            data = new List<float>();
            dateTime = DateTime.MinValue;
            // recordId starts at lastId, so it is unchanged whenever false is returned.
            recordId = lastId;
            highestId = -1;
            try
            {
                float[] values = Enumerable.Repeat(float.NaN, channels.Count).ToArray();
                int next = int.MaxValue;
                using (SqlConnection connection = Open())
                {
                    foreach (KeyValuePair<string, List<int>> table in GroupByTable(channels))
                    {
                        // highestId covers every table, including tables whose next row is not the
                        // one picked.
                        highestId = Math.Max(highestId, TopId(connection, table.Key));
                        string sql = "SELECT TOP 1 [ID],[DateTime]," + Columns(channels, table.Value, modified) + " FROM " + Q(table.Key) + " WHERE [ID] > @lastId ORDER BY [ID]";
                        using (SqlCommand command = Command(connection, sql, "@lastId", lastId))
                        using (SqlDataReader r = command.ExecuteReader())
                        {
                            if (!r.Read()) continue;
                            int id = Convert.ToInt32(r.GetValue(0));
                            // For example, with lastId 10, T1 next at 12 and T2 next at 11: T1
                            // sets next to 12, then T2's 11 is lower, so T1's values are reset to
                            // NaN and only T2's channels are filled. Tables whose next row has the
                            // same ID are merged into one line.
                            if (id > next) continue;
                            if (id < next)
                            {
                                next = id;
                                dateTime = Date(r, 1);
                                for (int i = 0; i < values.Length; i++) values[i] = float.NaN;
                            }
                            // Value columns start at ordinal 2, after [ID] and [DateTime].
                            for (int k = 0; k < table.Value.Count; k++) values[table.Value[k]] = Value(r, k + 2);
                        }
                    }
                }
                // No table has a row newer than lastId.
                if (next == int.MaxValue) return false;
                recordId = next;
                data.AddRange(values);
                return true;
            }
            catch (Exception ex)
            {
                Log("ReadDataLineAllChannels", ex);
                return false;
            }
        }

        /// <summary>
        /// Values at a time: from each data table the last row at or before it. idOriginal is that row's ID in the first table.
        /// </summary>
        public bool ReadDataLineAllChannelsAtTime(DateTime dateTime, List<ChannelViewType> channels, bool modified, out List<float> data, out int idOriginal)
        {
            data = new List<float>();
            idOriginal = -1;
            try
            {
                float[] values = new float[channels.Count];
                using (SqlConnection connection = Open())
                {
                    foreach (KeyValuePair<string, List<int>> table in GroupByTable(channels))
                    {
                        // Takes the latest row at or before the time, breaking ties on equal times
                        // with the highest ID.
                        string sql = "SELECT TOP 1 [ID]," + Columns(channels, table.Value, modified) + " FROM " + Q(table.Key) + " WHERE [DateTime] <= @dt ORDER BY [DateTime] DESC, [ID] DESC";
                        using (SqlCommand command = Command(connection, sql, "@dt", dateTime))
                        using (SqlDataReader r = command.ExecuteReader())
                        {
                            // If any table has no row that early, the whole call returns false
                            // with data empty.
                            if (!r.Read()) return false;
                            // Only the first table in GroupByTable order, the table of the first
                            // channel, sets idOriginal.
                            if (idOriginal == -1) idOriginal = Convert.ToInt32(r.GetValue(0));
                            // The offset is 1 because this query selects no [DateTime].
                            for (int k = 0; k < table.Value.Count; k++) values[table.Value[k]] = Value(r, k + 1);
                        }
                    }
                }
                data.AddRange(values);
                return true;
            }
            catch (Exception ex)
            {
                Log("ReadDataLineAllChannelsAtTime", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads each channel's rows after its own lastIds[i] up to maxId. All lists get the length of the shortest,
        /// and lastIds advance past the rows returned. dataWasRead tells whether any row came back.
        /// </summary>
        public bool ReadDataAllChannelsIndependent(List<int> lastIds, List<ChannelViewType> channels, bool modified, int maxId, out bool dataWasRead, out List<List<DataPoint>> rows)
        {
            dataWasRead = false;
            rows = new List<List<DataPoint>>();
            List<List<int>> ids = new List<List<int>>();
            try
            {
                while (lastIds.Count < channels.Count) lastIds.Add(-1);
                using (SqlConnection connection = Open())
                {
                    for (int i = 0; i < channels.Count; i++)
                    {
                        // Each channel gets its own query, even when channels share a table,
                        // because each has its own lastId.
                        string sql = "SELECT [ID],[DateTime]," + Column(channels[i], modified) + " FROM " + Q(GetDataTableName(channels[i].identifier, channels[i].unitConnection)) +
                            " WHERE [ID] > @lastId AND [ID] <= @maxId ORDER BY [ID]";
                        List<DataPoint> points = new List<DataPoint>();
                        List<int> pointIds = new List<int>();
                        using (SqlCommand command = Command(connection, sql, "@lastId", lastIds[i], "@maxId", maxId))
                        using (SqlDataReader r = command.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                pointIds.Add(Convert.ToInt32(r.GetValue(0)));
                                points.Add(new DataPoint() { dateTime = Date(r, 1), value = Value(r, 2) });
                            }
                        }
                        rows.Add(points);
                        ids.Add(pointIds);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ReadDataAllChannelsIndependent", ex);
                // On failure rows is emptied. lastIds keep only the padding added above, so the
                // next call starts from the same positions.
                rows = new List<List<DataPoint>>();
                return false;
            }

            // For example, channels returning 5, 3 and 4 rows give n = 3. Every list is cut to 3
            // rows and each lastId moves to the ID of its third row, so the trimmed rows are read
            // again next call.
            int n = rows.Count == 0 ? 0 : rows.Min(x => x.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].RemoveRange(n, rows[i].Count - n);
                // When n is 0, lastIds stay where they were.
                if (n > 0) lastIds[i] = ids[i][n - 1];
            }
            dataWasRead = n > 0;
            return true;
        }

        public DateTime ReadDateTime(string table, int id)
        {
            using (SqlConnection connection = Open())
            using (SqlCommand command = Command(connection, "SELECT [DateTime] FROM " + Q(table) + " WHERE [ID] = @id", "@id", id))
            {
                // With no row for the ID, ExecuteScalar returns null, which Convert.ToDateTime
                // turns into DateTime.MinValue.
                return Convert.ToDateTime(command.ExecuteScalar());
            }
        }

        public float[] ReadDataLine(string table, int id, List<string> channels)
        {
            return ReadLine(table, id, channels, "");
        }

        public float[] ReadModifiedDataLine(string table, int id, List<string> channels)
        {
            return ReadLine(table, id, channels, ModifiedSuffix);
        }

        private float[] ReadLine(string table, int id, List<string> channels, string suffix)
        {
            // Values start as NaN, so an ID with no row gives all NaN. An empty channel list
            // returns an empty array without querying.
            float[] values = Enumerable.Repeat(float.NaN, channels.Count).ToArray();
            if (channels.Count == 0) return values;
            using (SqlConnection connection = Open())
            using (SqlCommand command = Command(connection, "SELECT " + string.Join(",", channels.Select(c => Q(c + suffix))) + " FROM " + Q(table) + " WHERE [ID] = @id", "@id", id))
            using (SqlDataReader r = command.ExecuteReader())
            {
                if (r.Read())
                    for (int i = 0; i < channels.Count; i++) values[i] = Value(r, i);
            }
            return values;
        }
    }
}
