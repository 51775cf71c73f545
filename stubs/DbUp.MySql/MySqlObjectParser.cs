// Stand-in for dbup-mysql (DbUp's MySQL provider), which is not served here.
using DbUp.Support;

namespace DbUp.MySql;

/// <summary>Quotes MySQL identifiers with back-ticks.</summary>
public class MySqlObjectParser : SqlObjectParser
{
    public MySqlObjectParser() : base("`", "`")
    {
    }
}
