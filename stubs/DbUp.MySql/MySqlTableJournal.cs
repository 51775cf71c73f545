// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using System.Data;
using DbUp.Engine.Output;
using DbUp.Engine.Transactions;
using DbUp.Support;

namespace DbUp.MySql;

/// <summary>Records applied scripts in a MySQL table (by default <c>schemaversions</c>).</summary>
public class MySqlTableJournal : TableJournal
{
    public MySqlTableJournal(Func<IConnectionManager> connectionManager, Func<IUpgradeLog> logger, string? schema, string table)
        : base(connectionManager, logger, new MySqlObjectParser(), schema, table)
    {
    }

    protected override string GetInsertJournalEntrySql(string scriptName, string applied)
        => $"INSERT INTO {FqSchemaTableName} (ScriptName, Applied) VALUES ({scriptName}, {applied})";

    protected override string GetJournalEntriesSql()
        => $"SELECT scriptname FROM {FqSchemaTableName} ORDER BY scriptname";

    protected override string CreateSchemaTableSql(string quotedPrimaryKeyName)
        => $"""
            CREATE TABLE {FqSchemaTableName}
            (
                `schemaversionid` INT NOT NULL AUTO_INCREMENT,
                `scriptname` VARCHAR(255) NOT NULL,
                `applied` TIMESTAMP NOT NULL,
                PRIMARY KEY (`schemaversionid`)
            )
            """;

    protected override bool DoesTableExist(Func<IDbCommand> dbCommandFactory)
    {
        using var command = dbCommandFactory();
        command.CommandText = string.IsNullOrEmpty(SchemaTableSchema)
            ? "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @table AND table_schema = DATABASE()"
            : "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = @table AND table_schema = @schema";
        AddParameter(command, "table", UnquotedSchemaTableName);
        if (!string.IsNullOrEmpty(SchemaTableSchema)) AddParameter(command, "schema", SchemaTableSchema);
        command.CommandType = CommandType.Text;
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static void AddParameter(IDbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
