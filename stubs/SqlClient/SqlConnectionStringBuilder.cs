// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. Connection strings stay in SQL Server's form and are translated for Npgsql here.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

/// <summary>SQL Server connection string: Data Source ("host" or "host,port"), Initial Catalog, User ID, Password.</summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder(string? connectionString)
    {
        ConnectionString = connectionString ?? "";
    }

    public string DataSource => Get("Data Source");
    public string InitialCatalog { get => Get("Initial Catalog"); set => Set("Initial Catalog", value); }
    public string UserID => Get("User ID");
    public string Password => Get("Password");

    private string Get(string key) => TryGetValue(key, out object? value) ? value?.ToString() ?? "" : "";

    // An empty value leaves the key out.
    private void Set(string key, string value)
    {
        Remove(key);
        if (!string.IsNullOrEmpty(value)) this[key] = value;
    }

    /// <summary>The same server, database and login as an Npgsql connection string.</summary>
    internal string ToNpgsql()
    {
        string host = DataSource.Trim(), port = "";
        int comma = host.LastIndexOf(',');
        if (comma >= 0) (host, port) = (host[..comma].Trim(), host[(comma + 1)..].Trim());
        var npgsql = new NpgsqlConnectionStringBuilder { Host = host };
        if (port != "") npgsql.Port = int.Parse(port);
        if (InitialCatalog != "") npgsql.Database = InitialCatalog;
        if (UserID != "") npgsql.Username = UserID;
        if (Password != "") npgsql.Password = Password;
        return npgsql.ConnectionString;
    }
}
