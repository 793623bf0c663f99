/*
 * Runs write commands against the database and turns every failure into a false result. The
 * single-command overload executes one statement without a transaction. The list overload runs all
 * statements in one transaction, commits only if every one succeeds and rolls back otherwise. Each
 * call opens and disposes its own connection. The write lock is checked before connecting and
 * again before each statement. Exceptions are logged with the query that was running.
 */
using CloudExport.DBLayer.Models;
using CloudExport.DBLayer.Repositories.Interfaces;
using CloudExport.DBLayer.Repositories;
using Dapper;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace CloudExport.DBLayer.Repositories
{
    public partial class DBWriter
	{
		/// <summary>
		/// Write command to DB (asynchronous operation)
		/// </summary>
		/// <param name="command"></param>
		/// <param name="writeLock"></param>
		/// <returns></returns>
		public async Task<bool> WriteAsync(Command command, bool writeLock)
		{
			try
			{
				// The manual lock and the caller's flag are combined, so either one cancels the
				// write before any connection is opened; callers pass WriteLock or false here.
				if (ManualWriteLock | writeLock)
				{
					logger.Error($"DB.Write cancelled. WriteLock enabled, command: {command.Query}");
					return false;
				}

				await using (var connection = new DBConnection(DbType, _connectionString))
				{
					string currentQuery = "";

					await connection.OpenAsync();

					try
					{
						// Checked again because the lock can be switched on while OpenAsync is
						// awaited.
						if (ManualWriteLock | writeLock)
						{
							logger.Error($"DB.Write error, query: {currentQuery}. WriteLock enabled.");
							return false;
						}

						currentQuery = command.Query;

						// An empty or null query is skipped, and the call still reports success.
						if (!String.IsNullOrEmpty(currentQuery))
							await connection.ExecuteAsync(currentQuery, command.DataContext);

						return true;
					}
					catch (Exception ex)
                    {
						logger.Error(ex, $"DB.Write error, query: {currentQuery}.");
						return false;
					}
				}
			}
			catch (Exception ex)
			{
                logger.Error(ex, "DB.Write error. Cannot connect.");
				return false;
			}
		}

		/// <summary>
		/// Write list of commands to DB (asynchronous operation)
		/// </summary>
		/// <param name="commands"></param>
		/// <param name="writeLock"></param>
		/// <returns></returns>
		public async Task<bool> WriteAsync(List<Command> commands, bool writeLock)
		{
			try
			{
				if (ManualWriteLock | writeLock)
				{
					logger.Error($"DB.Write cancelled. WriteLock enabled, query: {commands?.FirstOrDefault()?.Query}");
					return false;
				}

				await using (var connection = new DBConnection(DbType, _connectionString))
				{
					string currentQuery = "";

					await connection.OpenAsync();

					// A null commands list throws on this line, and the outer catch logs it as a
					// connection failure.
					using (var transaction = connection.BeginTransaction("WriteAsync. Commands: " + String.Join(Environment.NewLine, commands.Select(c => c.Query))))
					{
						try
						{
							foreach (var command in commands)
							{
								// If the lock turns on partway through, statements already run are
								// rolled back with the rest.
								if (ManualWriteLock | writeLock)
								{
									logger.Error($"DB.Write error, query: {currentQuery}. WriteLock enabled. Rollback transaction");
									transaction.Rollback();
									return false;
								}

								currentQuery = command.Query;

								if (!String.IsNullOrEmpty(currentQuery))
									await connection.ExecuteAsync(currentQuery, command.DataContext, transaction);
							}

							// Commits only after every command has executed; any exception rolls
							// back all of them.
							transaction.Commit();

							return true;
						}
						catch (Exception ex)
						{
                            logger.Error(ex, $"DB.Write error, query: {currentQuery}. Rollback transaction");
							transaction.Rollback();
							return false;
						}
					}
				}
			}
			catch (Exception ex)
			{
                logger.Error(ex, "DB.Write error. Cannot connect");
				return false;
			}
		}
	}
}
