// Shared part of the SqlClient and OleDb stand-ins on non-Windows builds (compiled into both):
// a DbConnection on SQLite (Microsoft.Data.Sqlite) whose commands rewrite the client's SQL
// dialect before it runs.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;

namespace EasyOutlookSync.Stubs;

public abstract class SqliteStandInConnection : DbConnection
{
    private readonly string connectionString;
    private readonly SqliteConnection inner;

    // Mode ReadWrite makes a missing database file fail on Open, as a missing server database would.
    private protected SqliteStandInConnection(string connectionString, string file)
    {
        this.connectionString = connectionString;
        inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite }.ToString());
    }

    private protected abstract string Rewrite(string sql);

    /// <summary>
    /// Setting throws here, whereas SqlConnection and OleDbConnection accept a new connection
    /// string while closed.
    /// </summary>
    [AllowNull] public override string ConnectionString { get => connectionString; set => throw new NotSupportedException(); }
    public override string Database => inner.Database;
    public override string DataSource => inner.DataSource;
    public override string ServerVersion => inner.ServerVersion;
    public override ConnectionState State => inner.State;
    /// <summary>
    /// SqlConnection switches the database on an open connection, but this stub always throws.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
    public override void Open() => inner.Open();
    public override void Close() => inner.Close();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => inner.BeginTransaction(isolationLevel);
    protected override DbCommand CreateDbCommand() => new Command(inner.CreateCommand(), Rewrite);
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    private sealed class Command(SqliteCommand inner, Func<string, string> rewrite) : DbCommand
    {
        [AllowNull] public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection? DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbTransaction? DbTransaction { get => inner.Transaction; set => inner.Transaction = (SqliteTransaction?)value; }
        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// An empty body: SqlCommand.Prepare prepares the statement on the server, while this stub
        /// does nothing.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => Rewritten().ExecuteNonQuery();
        public override object? ExecuteScalar() => Rewritten().ExecuteScalar();

        // SQLite returns GUID and date-time columns as text, so the declared column type restores
        // the CLR types the real clients return.
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // All rows are read into memory before returning, whereas the real readers stream
            // them.
            using var reader = Rewritten().ExecuteReader(behavior);
            var table = new DataTable();
            for (var i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), typeof(object));
            while (reader.Read())
            {
                table.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? DBNull.Value
                    : reader.GetDataTypeName(i).ToUpperInvariant() switch
                    {
                        "UNIQUEIDENTIFIER" => reader.GetGuid(i),
                        "DATETIME" => reader.GetDateTime(i),
                        _ => reader.GetValue(i)
                    }).ToArray());
            }
            return table.CreateDataReader();
        }

        private SqliteCommand Rewritten()
        {
            inner.CommandText = rewrite(CommandText);
            return inner;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
