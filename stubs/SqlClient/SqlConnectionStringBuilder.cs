// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. Connection strings stay in SQL Server's form and are translated for Npgsql here.
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

/// <summary>SQL Server connection string: Data Source ("host" or "host,port"), Initial Catalog, User ID, Password.</summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }

    public SqlConnectionStringBuilder(string? connectionString)
    {
        ConnectionString = connectionString ?? "";
        // Keys under their canonical names, as SQL Server's builder writes them back.
        (DataSource, InitialCatalog, UserID, Password) = (DataSource, InitialCatalog, UserID, Password);
    }

    // Each key with its synonyms; the first is the canonical name.
    private static readonly string[] DataSourceKeys = ["Data Source", "Server", "Address", "Addr", "Network Address"],
        CatalogKeys = ["Initial Catalog", "Database"], UserKeys = ["User ID", "UID", "User"], PasswordKeys = ["Password", "PWD"];

    public string DataSource { get => Get(DataSourceKeys); set => Set(value, DataSourceKeys); }
    public string InitialCatalog { get => Get(CatalogKeys); set => Set(value, CatalogKeys); }
    public string UserID { get => Get(UserKeys); set => Set(value, UserKeys); }
    public string Password { get => Get(PasswordKeys); set => Set(value, PasswordKeys); }

    private string Get(string[] keys)
    {
        foreach (string key in keys)
            if (TryGetValue(key, out object? value)) return value?.ToString() ?? "";
        return "";
    }

    // Synonyms are removed so the value is not given twice; an empty value leaves the key out.
    private void Set(string value, string[] keys)
    {
        foreach (string key in keys) Remove(key);
        if (!string.IsNullOrEmpty(value)) this[keys[0]] = value;
    }

    /// <summary>The same server, database and login as an Npgsql connection string.</summary>
    internal string ToNpgsql()
    {
        string host = DataSource.Trim(), port = "";
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        int comma = host.LastIndexOf(',');
        if (comma >= 0) (host, port) = (host[..comma].Trim(), host[(comma + 1)..].Trim());
        int backslash = host.IndexOf('\\');
        if (backslash >= 0) host = host[..backslash]; // a named instance has no meaning here
        if (host is "" or "." or "(local)") host = "localhost";
        var npgsql = new NpgsqlConnectionStringBuilder { Host = host };
        if (port != "") npgsql.Port = int.Parse(port);
        if (InitialCatalog != "") npgsql.Database = InitialCatalog;
        if (UserID != "") npgsql.Username = UserID;
        if (Password != "") npgsql.Password = Password;
        return npgsql.ConnectionString;
    }
}
