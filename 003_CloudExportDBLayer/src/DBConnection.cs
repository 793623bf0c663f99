/*
 * Wraps one ADO.NET connection, either MySQL or SQLite, and runs Dapper queries through it. Each
 * call is timed, and a warning is logged when it exceeds a threshold inherited from DBTimeouts.
 * Callers build the object with a database type, call OpenAsync before any query, and may take a
 * DBTransaction from BeginTransaction to pass to the query methods. They dispose the object
 * asynchronously when done.
 */
using CloudExport.DBLayer.Repositories;
using Dapper;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using NLog;
using System.Data.Common;
using System.Diagnostics;

namespace CloudExport.DBLayer
{
	public class DBConnection : DBTimeouts, IAsyncDisposable
	{
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _connectionString;
        private DbConnection connection;

        /// <summary>
        /// Only creates the provider connection object and does not open it. Any database type
        /// other than MySQL or SQLite throws NotImplementedException here, before any connection
        /// exists.
        /// </summary>
        public DBConnection(Repository.DatabaseTypes dbType, string connectionString)
        {
			_connectionString = connectionString;

            if (dbType == Repository.DatabaseTypes.MySQL)
            {
                connection = new MySqlConnection(_connectionString);
            }
            else if (dbType == Repository.DatabaseTypes.SQLite)
            {
                connection = new SqliteConnection(_connectionString);
            }
            else throw new NotImplementedException();
        }

		public async Task OpenAsync()
		{
            var stopwatch = Stopwatch.StartNew();
            await connection.OpenAsync();

			if (connection is SqliteConnection)
				await connection.ExecuteAsync("PRAGMA foreign_keys = ON;");

            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > OpenConnectionLogTimeoutMs)
                _logger.Warn($"DBConnection.OpenAsync execution time: {stopwatch.ElapsedMilliseconds} ms.");
        }

		public async Task CloseAsync()
		{
			var stopwatch = Stopwatch.StartNew();
			await connection.CloseAsync();
			stopwatch.Stop();
            // Closing is measured against the query threshold, not the open threshold.
            if (stopwatch.ElapsedMilliseconds > QueryLogTimeoutMs)
                _logger.Warn($"DBConnection.CloseAsync execution time: {stopwatch.ElapsedMilliseconds} ms.");
        }

		/// <summary>
		/// The DBTransaction constructor begins the transaction on this connection immediately, so
		/// the connection must already be open. The name only appears in that class's
		/// slow-operation log messages.
		/// </summary>
		public DBTransaction BeginTransaction(string transactionName)
		{
            var stopwatch = Stopwatch.StartNew();
            var dbTrans = new DBTransaction(connection, transactionName);
            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > QueryLogTimeoutMs)
                _logger.Warn($"DBConnection.BeginTransaction execution time: {stopwatch.ElapsedMilliseconds} ms.");
            return dbTrans;
		}

		public async Task<int> ExecuteAsync(string query, object parameters = null, DBTransaction transaction = null)
		{
			var stopwatch = Stopwatch.StartNew();
			// When no DBTransaction is passed, null goes to Dapper and the statement runs outside
			// any transaction.
			var result = await connection.ExecuteAsync(query, parameters, transaction?.Transaction);
			stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > QueryLogTimeoutMs)
                _logger.Warn($"DBConnection.ExecuteAsync execution time: {stopwatch.ElapsedMilliseconds} ms, query: {query}.");
            return result;
        }

		public async Task<T> QueryFirstOrDefaultAsync<T>(string query, object parameters = null, DBTransaction transaction = null)
		{
			var stopwatch = Stopwatch.StartNew();
			var result = await connection.QueryFirstOrDefaultAsync<T>(query, parameters, transaction?.Transaction);
			stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > QueryLogTimeoutMs)
                _logger.Warn($"DBConnection.QueryFirstOrDefaultAsync execution time: {stopwatch.ElapsedMilliseconds} ms, query: {query}.");
            return result;
        }

		public async Task<IEnumerable<T>> QueryAsync<T>(string query, object parameters = null, DBTransaction transaction = null)
		{
			var stopwatch = Stopwatch.StartNew();
			// Dapper buffers query results by default, so the measured time includes reading every
			// row, not only starting the query.
			var result = await connection.QueryAsync<T>(query, parameters, transaction?.Transaction);
			stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > QueryLogTimeoutMs)
                _logger.Warn($"DBConnection.QueryAsync execution time: {stopwatch.ElapsedMilliseconds} ms, query:  {query}.");
            return result;
        }

        /// <summary>
        /// Disposing the provider connection also closes it if it is still open, so calling
        /// CloseAsync first is not required.
        /// </summary>
        public ValueTask DisposeAsync()
		{
			return connection.DisposeAsync();
		}
	}
}
