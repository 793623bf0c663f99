/*
 * Applies DbUp migration scripts to a SQLite database from a scripts/sqlite folder next to the
 * executing assembly, logging through UpgradeLog. Apply reports the outcome as a bool instead of
 * throwing. A failed upgrade and a thrown exception both log an error and return false.
 */
using NLog;
using System.Reflection;

namespace CloudExport.DBLayer;

public class SqliteMigration : IDbMigration
{
	private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

	private readonly string _connectionString;
	/// <summary>
	/// The path is resolved from the assembly location, not the working directory, so the scripts
	/// must ship beside the binary.
	/// </summary>
	private readonly string _scriptsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "scripts", "sqlite");

	public SqliteMigration(string connectionString)
	{
		_connectionString = connectionString;
	}

	public bool Apply()
	{
		try
		{
			var upgrader = DbUp.DeployChanges.To
				.SqliteDatabase(_connectionString)
				.WithScriptsFromFileSystem(_scriptsFolder)
				.LogTo(new UpgradeLog())
				.Build();

			var result = upgrader.PerformUpgrade();

			if (result.Successful)
			{
				_logger.Info("Applying DB migration succesfull");
				return true;
			}
			else
			{
				_logger.Error("Applying DB migration error");
				return false;
			}
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "Applying DB migration error");
			return false;
		}
	}
}
