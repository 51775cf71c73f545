// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Engine.Transactions;
using DbUp.Support;
using MySqlConnector;

namespace DbUp.MySql;

/// <summary>Runs scripts against MySQL and logs the server's error details when a command fails.</summary>
public class MySqlScriptExecutor : ScriptExecutor
{
    public MySqlScriptExecutor(Func<IConnectionManager> connectionManagerFactory, Func<IUpgradeLog> log, string? schema,
        Func<bool> variablesEnabled, IEnumerable<IScriptPreprocessor> scriptPreprocessors, Func<IJournal> journalFactory)
        : base(connectionManagerFactory, new MySqlObjectParser(), log, schema, variablesEnabled, scriptPreprocessors, journalFactory)
    {
    }

    protected override string GetVerifySchemaSql(string schema)
        => $"CREATE SCHEMA IF NOT EXISTS {QuoteSqlObjectName(schema)}";

    protected override void ExecuteCommandsWithinExceptionHandler(int index, SqlScript script, Action executeCommand)
    {
        try
        {
            executeCommand();
        }
        catch (MySqlException exception)
        {
            Log().LogInformation("MySql exception has occurred in script: '{0}'", script.Name);
            Log().LogError("Script block number: {0}; MySql error code: {1}; SQL state: {2}; Message: {3}",
                index, exception.ErrorCode, exception.SqlState ?? string.Empty, exception.Message);
            throw;
        }
    }
}
