// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. Text commands go through TSqlBridge; a stored procedure becomes
// SELECT * FROM <name>(<inputs>) of the same-named PostgreSQL function, whose first row fills the
// output parameters. Readers are Npgsql's own; several SELECTs give several result sets.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private string commandText = "";

    public SqlCommand() { }

    public SqlCommand(string? cmdText, SqlConnection? connection) => (CommandText, Connection) = (cmdText, connection);

    [AllowNull] public override string CommandText { get => commandText; set => commandText = value ?? ""; }
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new SqlConnection? Connection { get; set; }
    public new SqlParameterCollection Parameters { get; } = new();
    protected override DbConnection? DbConnection { get => Connection; set => Connection = (SqlConnection?)value; }
    protected override DbParameterCollection DbParameterCollection => Parameters;
    /// <summary>
    /// Any transaction throws NotSupportedException in this stub, whereas SqlClient runs the
    /// command inside the given transaction.
    /// </summary>
    protected override DbTransaction? DbTransaction { get => null; set { if (value is not null) throw new NotSupportedException(); } }

    /// <summary>
    /// Cancel and Prepare do nothing in this stub; SqlClient's Cancel tries to stop a running
    /// command.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new SqlParameter();

    // The synchronous members wait for the asynchronous ones.
    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteDbDataReaderAsync(behavior, default).GetAwaiter().GetResult();
    public override int ExecuteNonQuery() => ExecuteNonQueryAsync(default).GetAwaiter().GetResult();
    public override object? ExecuteScalar() => ExecuteScalarAsync(default).GetAwaiter().GetResult();

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
        await (await BuildAsync(cancellationToken)).ExecuteReaderAsync(behavior, cancellationToken);

    public override async Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) =>
        await (await BuildAsync(cancellationToken)).ExecuteScalarAsync(cancellationToken);

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        NpgsqlCommand command = await BuildAsync(cancellationToken);
        if (CommandType != CommandType.StoredProcedure) return await command.ExecuteNonQueryAsync(cancellationToken);

        await using NpgsqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        bool row = await reader.ReadAsync(cancellationToken);
        foreach (SqlParameter p in Parameters.Items.Where(p => p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput))
        {
            int i = row ? Enumerable.Range(0, reader.FieldCount)
                .FirstOrDefault(i => string.Equals(reader.GetName(i), p.Name, StringComparison.OrdinalIgnoreCase), -1) : -1;
            p.SetOutput(i < 0 || reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i));
        }
        return -1;
    }

    private async Task<NpgsqlCommand> BuildAsync(CancellationToken ct)
    {
        NpgsqlConnection connection = Connection?.Inner is { State: ConnectionState.Open } c
            ? c : throw new InvalidOperationException("The command needs an open connection.");
        List<NpgsqlParameter> parameters = Parameters.Items
            .Where(p => p.Direction is ParameterDirection.Input or ParameterDirection.InputOutput)
            .Select(p => p.ToNpgsql()).ToList();
        string sql = CommandType == CommandType.StoredProcedure
            ? $"SELECT * FROM {CommandText.Replace("[", "").Replace("]", "")}({string.Join(", ",
                parameters.Select(p => $"\"{p.ParameterName.ToLowerInvariant()}\" => @{p.ParameterName}"))})"
            : await TSqlBridge.PrepareBatchAsync(CommandText, connection, parameters, ct);
        var command = new NpgsqlCommand(sql, connection) { CommandTimeout = CommandTimeout };
        command.Parameters.AddRange(parameters.ToArray());
        return command;
    }
}
