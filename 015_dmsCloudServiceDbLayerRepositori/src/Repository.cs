/*
 * Base class for the repositories in this document: it holds one connection string and runs Dapper
 * queries and commands against SQL Server. Each call creates its own SqlConnection and disposes of
 * it when the call ends, so no connection or transaction is shared between calls, and several
 * statements issued one after another by a derived class do not run as one unit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using dmsCloudService.DbLayer.Entities;
using Microsoft.Data.SqlClient;

namespace dmsCloudService.DbLayer.Repositories
{
    public abstract class Repository
    {
        private readonly string connectionString;

        protected Repository(string connectionString)
        {
            // A null connection string fails here, at construction, rather than on the first
            // query.
            this.connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        public async Task<IEnumerable<T>> LoadCollectionAsync<T>(string sql, object parameters = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                // Dapper opens the closed connection for the query and buffers the rows by
                // default, so the returned sequence stays readable after the connection is
                // disposed.
                return await connection.QueryAsync<T>(sql, parameters);
            }
        }

        public async Task<T> LoadSingleAsync<T>(string sql, object parameters = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                // Zero rows give default(T), such as null for a class or 0 for int; more than one
                // row throws.
                return await connection.QuerySingleOrDefaultAsync<T>(sql, parameters);
            }
        }

        /// <summary>
        /// Completes once the statement has run; the affected-row count returned by Dapper is
        /// discarded.
        /// </summary>
        public async Task ExecuteAsync(string sql, object parameters = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();
                await connection.ExecuteAsync(sql, parameters);
                await connection.CloseAsync();
            }
        }
    }
}
