/*
 * Shared base for the repositories: it works out from the connection string whether the database
 * is MySQL or SQLite, opens a new connection for every read, runs the query with Dapper, and turns
 * any failure into a logged error and a null or default result. Derived repositories only pass
 * their SQL and parameters to ReadAsync or ReadAsyncFirstOrDefault. DateTimeHandler is a Dapper
 * type handler that reads DateTime values from strings and writes them as text.
 */
namespace CloudExport.DBLayer.Repositories
{
    using System.Data;
    using System.Threading.Tasks;
    using MySqlConnector;
    using Microsoft.Data.Sqlite;
    using Dapper;
    using NLog;
    using System.Collections.Generic;

    public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override DateTime Parse(object value)
        {
            return DateTime.Parse((string)value).AddMilliseconds(1);
        }
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // Writes the value as text with seven fractional-second digits followed by a Z
            // character.
            parameter.Value = value.ToString("yyyy-MM-dd HH:mm:ss.fffffffZ");
        }
    }

    public abstract class Repository
    {
        #region Logger

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion Logger

        public enum DatabaseTypes
        {
            MySQL,
            SQLite,
        }

        private readonly string _connectionString;

        /// <summary>
        /// Fixed at construction from the connection string; it chooses both the migration class
        /// and the connection type.
        /// </summary>
        public DatabaseTypes DbType { get; init; }

        protected Repository(string connectionString)
        {
            _connectionString = connectionString;
            DbType = GetDatabaseType(connectionString);
        }

        /// <summary>
        /// Runs the migration class matching DbType with the same connection string and returns its
        /// Apply result.
        /// </summary>
        public bool ApplyMigration()
        {
            if (DbType == DatabaseTypes.MySQL)
            {
                return new MySqlMigration(_connectionString).Apply();
            }
            else if (DbType == DatabaseTypes.SQLite)
            {
                return new SqliteMigration(_connectionString).Apply();
            }
            else throw new NotImplementedException();
        }

        /// <summary>
        /// The outer catch covers creating and opening the connection, the inner one the query;
        /// either way the error is logged and default is returned, which is null for reference and
        /// nullable types, so a missing row and a failure look the same to callers.
        /// </summary>
        public async Task<T?> ReadAsyncFirstOrDefault<T>(string query, object? parameters = null)
        {
            try
            {
                // await using disposes the connection when the method leaves, including on the
                // returns inside the catch blocks.
                await using var connection = new DBConnection(DbType, _connectionString);
                await connection.OpenAsync();

                try
                {
                    T? ret = await connection.QueryFirstOrDefaultAsync<T>(query, parameters);
                    return ret;
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"Repository.QueryFirstOrDefaultAsync error, query: {query}");
                    return default;
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, $"Repository.QueryFirstOrDefaultAsync error. Cannot connect");
                return default;
            }
        }

        /// <summary>
        /// Same two-level error handling as ReadAsyncFirstOrDefault, but a failure returns null,
        /// while a query with no rows gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<T>?> ReadAsync<T>(string query, object? parameters = null)
        {
            try
            {
                await using var connection = new DBConnection(DbType, _connectionString);
                await connection.OpenAsync();

                try
                {
                    var ret = await connection.QueryAsync<T>(query, parameters);
                    return ret;
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"Repository.ReadAsync error, query: {query}");
                    return null;
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, $"Repository.ReadAsync error. Cannot connect");
                return null;
            }
        }

        /// <summary>
        /// The checks ignore case and run in order: "Data Source=app.db" gives SQLite,
        /// "Server=host;Database=x" gives MySQL, a string with both markers counts as SQLite, and a
        /// blank string or one with none of the markers throws.
        /// </summary>
        public static DatabaseTypes GetDatabaseType(string connectionString)
        {
            if(string.IsNullOrWhiteSpace(connectionString)) throw new ArgumentNullException(nameof(connectionString));

            if(connectionString.ToLower().Contains(@"data source="))
            {
                return DatabaseTypes.SQLite;
            }
            else if (connectionString.ToLower().Contains(@"server=") || connectionString.ToLower().Contains(@"database=") || connectionString.ToLower().Contains(@"uid="))
            {
                return DatabaseTypes.MySQL;
            }
            else throw new ArgumentException(nameof(connectionString));
        }

        private void CreateSqliteDbFile(string dbFilepath)
        {
            try
            {
                logger.Info($"Creating DB file: {dbFilepath}");

                string? dir = System.IO.Path.GetDirectoryName(dbFilepath);
                if(dir != null && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                if (System.IO.Directory.Exists(dir) && !System.IO.File.Exists(dbFilepath))
                    System.IO.File.Create(dbFilepath).Dispose();

            }
            catch(Exception ex)
            {
                logger.Error(ex, "CreateSqliteDbFile");
            }
        }

        /// <summary>
        /// Takes the text after the first "Data Source=" (any case) up to the next ';' or the end,
        /// then trims it; "Data Source= /data/app.db ;Mode=ReadOnly" gives "/data/app.db". Throws
        /// when the marker is missing.
        /// </summary>
        public string ExtractFilePathFromConnectionString()
        {
            const string marker = "Data Source=";
            int markerIndex = _connectionString.IndexOf(marker, StringComparison.OrdinalIgnoreCase);

            if (markerIndex == -1)
            {
                throw new ArgumentException("Invalid connection string format. Missing 'Data Source='.");
            }

            string pathStart = _connectionString.Substring(markerIndex + marker.Length);
            int endOfPathIndex = pathStart.IndexOf(';', StringComparison.OrdinalIgnoreCase);

            if (endOfPathIndex == -1)
            {
                endOfPathIndex = pathStart.Length;
            }

            string filePath = pathStart.Substring(0, endOfPathIndex);
            return filePath.Trim();     // Return the extracted path after trimming whitespaces
        }
    }
}
