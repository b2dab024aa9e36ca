// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. The connection wraps an NpgsqlConnection built from the SQL Server connection string.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    private string connectionString = "";

    public SqlConnection(string? connectionString) => ConnectionString = connectionString;

    internal NpgsqlConnection? Inner { get; private set; }

    [AllowNull]
    public override string ConnectionString { get => connectionString; set => connectionString = value ?? ""; }

    public override string Database => new SqlConnectionStringBuilder(connectionString).InitialCatalog;
    public override string DataSource => new SqlConnectionStringBuilder(connectionString).DataSource;
    public override string ServerVersion => Inner?.ServerVersion ?? throw new InvalidOperationException("The connection is closed.");
    public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;

    public override void Open() => NewInner().Open();

    public override Task OpenAsync(CancellationToken cancellationToken) => NewInner().OpenAsync(cancellationToken);

    private NpgsqlConnection NewInner()
    {
        if (State != ConnectionState.Closed) throw new InvalidOperationException("The connection was not closed.");
        Inner?.Dispose();
        return Inner = new NpgsqlConnection(new SqlConnectionStringBuilder(connectionString).ToNpgsql());
    }

    public override void Close() => Inner?.Close();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner?.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (Inner is not null) await Inner.DisposeAsync();
        await base.DisposeAsync();
    }

    /// <summary>
    /// ChangeDatabase and BeginTransaction throw NotSupportedException in this stub, whereas
    /// SqlClient switches the database or starts a transaction.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this };
}
