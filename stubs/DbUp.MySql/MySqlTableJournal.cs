// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using System.Data;
using DbUp.Builder;
using DbUp.Support;

namespace DbUp.MySql;

/// <summary>
/// Keeps the applied scripts in the connected database's <c>schemaversions</c> table; its name and
/// columns (schemaversionid, scriptname, applied) stay those dbup-mysql uses, so either can carry on
/// the other's journal.
/// </summary>
public class MySqlTableJournal : TableJournal
{
    public MySqlTableJournal(UpgradeConfiguration configuration)
        : base(() => configuration.ConnectionManager, () => configuration.Log, new MySqlObjectParser(), null, "schemaversions")
    {
    }

    protected override string GetInsertJournalEntrySql(string scriptName, string applied)
        => $"INSERT INTO {FqSchemaTableName} (`scriptname`, `applied`) VALUES ({scriptName}, {applied})";

    protected override string GetJournalEntriesSql()
        => $"SELECT `scriptname` FROM {FqSchemaTableName} ORDER BY `schemaversionid`";

    protected override string CreateSchemaTableSql(string quotedPrimaryKeyName)
        => $"CREATE TABLE {FqSchemaTableName} (`schemaversionid` INT AUTO_INCREMENT PRIMARY KEY, `scriptname` VARCHAR(255) NOT NULL, `applied` TIMESTAMP NOT NULL)";

    protected override bool DoesTableExist(Func<IDbCommand> dbCommandFactory)
    {
        using var command = dbCommandFactory();
        command.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @name";
        var name = command.CreateParameter();
        name.ParameterName = "name";
        name.Value = UnquotedSchemaTableName;
        command.Parameters.Add(name);
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }
}
