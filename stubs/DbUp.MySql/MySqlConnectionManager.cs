// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using System.Text;
using System.Text.RegularExpressions;
using DbUp.Engine.Transactions;
using DbUp.Support;
using MySqlConnector;

namespace DbUp.MySql;

/// <summary>Opens MySqlConnector connections and splits scripts into commands, honouring the client-side <c>DELIMITER</c> statement.</summary>
public class MySqlConnectionManager : DatabaseConnectionManager
{
    private static readonly Regex DelimiterLine = new(@"^\s*DELIMITER\s+(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    public MySqlConnectionManager(string connectionString)
        : base(new DelegateConnectionFactory(_ => new MySqlConnection(connectionString)))
    {
    }

    public override IEnumerable<string> SplitScriptIntoCommands(string scriptContents)
    {
        var commands = new List<string>();
        var delimiter = ";";
        var position = 0;

        foreach (Match match in DelimiterLine.Matches(scriptContents))
        {
            ReadCommands(scriptContents[position..match.Index], delimiter, commands);
            delimiter = match.Groups[1].Value;
            position = match.Index + match.Length;
        }

        ReadCommands(scriptContents[position..], delimiter, commands);
        return commands;
    }

    private static void ReadCommands(string text, string delimiter, List<string> commands)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        using var reader = new SqlCommandReader(text, delimiter, false);
        reader.ReadAllCommands(command =>
        {
            if (!string.IsNullOrWhiteSpace(command)) commands.Add(command.Trim());
        });
    }
}
