// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. Parameters are passed on as named Npgsql parameters (@name placeholders).
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : DbParameter
{
    private SqlDbType? sqlDbType;
    private DbType? dbType;
    private object? value;
    private string name = "";

    public SqlParameter() { }

    public SqlParameter(string parameterName, SqlDbType dbType) => (ParameterName, SqlDbType) = (parameterName, dbType);

    public SqlDbType SqlDbType { get => sqlDbType ?? SqlDbType.NVarChar; set => (sqlDbType, dbType) = (value, null); }
    /// <summary>
    /// Setting DbType resets SqlDbType to its NVarChar default here; in SqlClient the two stay in
    /// step, so DbType Int32 gives SqlDbType Int.
    /// </summary>
    public override DbType DbType { get => dbType ?? DbType.String; set => (dbType, sqlDbType) = (value, null); }
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    [AllowNull] public override string ParameterName { get => name; set => name = value ?? ""; }
    public override int Size { get; set; }
    [AllowNull] public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    /// <summary>After execution an output parameter holds its SqlDbType's CLR value, or DBNull.</summary>
    [AllowNull] public override object Value { get => value!; set => this.value = value; }
    public override void ResetDbType() => (dbType, sqlDbType) = (null, null);

    /// <summary>The name without '@'.</summary>
    internal string Name => name.TrimStart('@');

    internal NpgsqlParameter ToNpgsql()
    {
        var p = new NpgsqlParameter { ParameterName = Name, Value = value ?? DBNull.Value };
        if (sqlDbType is { } s && Map(s).Pg is { } pg) p.NpgsqlDbType = pg;
        else if (dbType is { } d) p.DbType = d;
        return p;
    }

    internal void SetOutput(object result) => value = result is DBNull || sqlDbType is not { } s ? result
        : s == SqlDbType.UniqueIdentifier ? result as Guid? ?? Guid.Parse(result.ToString()!)
        : Map(s).Clr is { } clr ? System.Convert.ChangeType(result, clr, CultureInfo.InvariantCulture)
        : result;

    /// <summary>
    /// Only Int and UniqueIdentifier are mapped, so a parameter of any other SqlDbType reaches
    /// PostgreSQL with no declared type, while SqlClient always sends the declared type.
    /// </summary>
    private static (NpgsqlDbType? Pg, Type? Clr) Map(SqlDbType type) => type switch
    {
        SqlDbType.Int => (NpgsqlDbType.Integer, typeof(int)),
        SqlDbType.UniqueIdentifier => (NpgsqlDbType.Uuid, typeof(Guid)),
        _ => (null, null),
    };
}

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly List<SqlParameter> items = [];

    internal IReadOnlyList<SqlParameter> Items => items;

    public SqlParameter Add(SqlParameter value)
    {
        items.Add(value);
        return value;
    }

    public new SqlParameter this[string parameterName] => items[Find(parameterName)];

    public override int Count => items.Count;
    public override object SyncRoot => items;
    public override int Add(object value) { items.Add((SqlParameter)value); return items.Count - 1; }
    public override void AddRange(Array values) { foreach (object value in values) Add(value); }
    public override void Clear() => items.Clear();
    public override bool Contains(object value) => value is SqlParameter p && items.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => items.GetEnumerator();
    public override int IndexOf(object value) => value is SqlParameter p ? items.IndexOf(p) : -1;
    // Names match case-insensitively, with or without '@'.
    public override int IndexOf(string parameterName) =>
        items.FindIndex(p => string.Equals(p.Name, parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    public override void Insert(int index, object value) => items.Insert(index, (SqlParameter)value);
    public override void Remove(object value) => items.Remove((SqlParameter)value);
    public override void RemoveAt(int index) => items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => items.RemoveAt(Find(parameterName));
    protected override DbParameter GetParameter(int index) => items[index];
    protected override DbParameter GetParameter(string parameterName) => this[parameterName];
    protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => items[Find(parameterName)] = (SqlParameter)value;

    private int Find(string parameterName) => IndexOf(parameterName) is var i and >= 0
        ? i : throw new IndexOutOfRangeException($"No parameter named '{parameterName}'.");
}
