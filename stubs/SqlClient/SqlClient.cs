// Stand-in for Microsoft.Data.SqlClient on non-Windows builds, on SQLite: "Data Source" names a
// folder on this machine and "Initial Catalog" the database file "<catalog>.db" in it. Commands
// run the endpoint's SQL Server SQL after a small rewrite to SQLite.
using System.Data.Common;
using System.Text.RegularExpressions;
using EasyOutlookSync.Stubs;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection(string connectionString) : SqliteStandInConnection(connectionString, File(connectionString))
{
    private static string File(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        return Path.Combine(builder.DataSource, builder.InitialCatalog + ".db");
    }

    private protected override string Rewrite(string sql)
    {
        // The schema prefix is dropped, the version procedure is served by a table of its name, and
        // IF NOT EXISTS ... INSERT becomes INSERT ... SELECT ... WHERE NOT EXISTS.
        sql = Regex.Replace(sql, @"\[\w+\]\.(?=\[)", "");
        sql = Regex.Replace(sql, @"^EXEC\s+", "SELECT * FROM ");
        sql = Regex.Replace(sql, @"^IF NOT EXISTS \((.*)\) INSERT INTO (.*?) VALUES \((.*)\)$", "INSERT INTO $2 SELECT $3 WHERE NOT EXISTS ($1)");
        return sql.Replace("SCOPE_IDENTITY()", "last_insert_rowid()").Replace("@@ROWCOUNT", "changes()");
    }
}

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;
    public string DataSource => Text("Data Source");
    public string InitialCatalog => Text("Initial Catalog");
    private string Text(string key) => TryGetValue(key, out var value) ? Convert.ToString(value) ?? "" : "";
}
