// Stand-in for the dbup-mysql package (not served by the package registry): runs the ordered
// upgrade scripts on a MySQL/MariaDB server through MySqlConnector, recording each script it ran
// in the journal table "schemaversions" of the connection's database. Only what
// CloudExport.DBLayer.MySqlMigration calls: DeployChanges.To.MySqlDatabase(connectionString).
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Engine.Transactions;
using DbUp.Support;
using MySqlConnector;
using System;
using System.Collections.Generic;

public static class MySqlExtensions
{
    public static UpgradeEngineBuilder MySqlDatabase(this SupportedDatabases supported, string connectionString)
    {
        var builder = new UpgradeEngineBuilder();
        builder.Configure(c => c.ConnectionManager = new DbUp.MySql.MySqlConnectionManager(connectionString));
        builder.Configure(c => c.Journal = new DbUp.MySql.MySqlJournal(() => c.ConnectionManager, () => c.Log, "schemaversions"));
        builder.Configure(c => c.ScriptExecutor = new DbUp.MySql.MySqlScriptExecutor(() => c.ConnectionManager, () => c.Log,
            () => c.VariablesEnabled, c.ScriptPreprocessors, () => c.Journal));
        return builder;
    }
}

namespace DbUp.MySql
{
    public class MySqlObjectParser : SqlObjectParser
    {
        public MySqlObjectParser() : base("`", "`")
        {
        }
    }

    public class MySqlConnectionManager : DatabaseConnectionManager
    {
        public MySqlConnectionManager(string connectionString)
            : base(new DelegateConnectionFactory(log => new MySqlConnection(connectionString)))
        {
        }

        /// <summary>
        /// A script runs as one command: MySqlConnector sends statements separated by ';' together
        /// </summary>
        public override IEnumerable<string> SplitScriptIntoCommands(string scriptContents)
        {
            // Unlike dbup-mysql, whose splitter cuts a script into separate commands at its
            // statement delimiters, the whole script is sent as one command here; a null or blank
            // script gives no command.
            return string.IsNullOrWhiteSpace(scriptContents) ? Array.Empty<string>() : new[] { scriptContents };
        }
    }

    public class MySqlJournal : TableJournal
    {
        public MySqlJournal(Func<IConnectionManager> connectionManager, Func<IUpgradeLog> logger, string table)
            : base(connectionManager, logger, new MySqlObjectParser(), null, table)
        {
        }

        protected override string GetInsertJournalEntrySql(string scriptName, string applied)
        {
            return $"INSERT INTO {FqSchemaTableName} (ScriptName, Applied) VALUES ({scriptName}, {applied})";
        }

        protected override string GetJournalEntriesSql()
        {
            return $"SELECT ScriptName FROM {FqSchemaTableName} ORDER BY ScriptName";
        }

        protected override string CreateSchemaTableSql(string quotedPrimaryKeyName)
        {
            return $@"CREATE TABLE {FqSchemaTableName} (
                SchemaVersionID INT NOT NULL AUTO_INCREMENT,
                ScriptName VARCHAR(255) NOT NULL,
                Applied DATETIME NOT NULL,
                PRIMARY KEY (SchemaVersionID))";
        }

        /// <summary>
        /// Looks for the journal in the connection's own database only
        /// </summary>
        protected override string DoesTableExistSql()
        {
            return $"SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = '{UnquotedSchemaTableName}'";
        }
    }

    public class MySqlScriptExecutor : ScriptExecutor
    {
        public MySqlScriptExecutor(Func<IConnectionManager> connectionManagerFactory, Func<IUpgradeLog> log,
            Func<bool> variablesEnabled, IEnumerable<IScriptPreprocessor> scriptPreprocessors, Func<IJournal> journalFactory)
            : base(connectionManagerFactory, new MySqlObjectParser(), log, null, variablesEnabled, scriptPreprocessors, journalFactory)
        {
        }

        protected override string GetVerifySchemaSql(string schema)
        {
            return $"CREATE DATABASE IF NOT EXISTS {QuoteSqlObjectName(schema)}";
        }

        protected override void ExecuteCommandsWithinExceptionHandler(int index, SqlScript script, Action executeCommand)
        {
            try
            {
                executeCommand();
            }
            catch (MySqlException ex)
            {
                Log().LogError("MySQL error {0} in script {1}, command {2}: {3}", ex.Number, script.Name, index, ex.Message);
                throw;
            }
        }
    }
}
