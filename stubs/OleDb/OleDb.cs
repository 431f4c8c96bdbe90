// Stand-in for System.Data.OleDb on non-Windows builds, on SQLite: "Data Source" is the database
// file. Positional "?" parameters are bound in order to the "@p0".. names the caller gives them.
using System.Data.Common;
using System.Text.RegularExpressions;
using EasyOutlookSync.Stubs;

namespace System.Data.OleDb;

public sealed class OleDbConnection(string connectionString)
    : SqliteStandInConnection(connectionString, new DbConnectionStringBuilder { ConnectionString = connectionString }.TryGetValue("Data Source", out var file) ? Convert.ToString(file) ?? "" : "")
{
    private protected override string Rewrite(string sql)
    {
        var index = 0;
        return Regex.Replace(sql.Replace("@@IDENTITY", "last_insert_rowid()"), @"\?", _ => "@p" + index++);
    }
}
