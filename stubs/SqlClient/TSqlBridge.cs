// Stand-in for SQL Server's client (Microsoft.Data.SqlClient): hands the given T-SQL to PostgreSQL
// through Npgsql. This file bridges the T-SQL that PostgreSQL lacks and the schema cannot supply.
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// Rewrites a T-SQL batch for PostgreSQL: batch variables (DECLARE @v type = expr;
/// IF cond SET @v = expr;) are evaluated here, in order, through PostgreSQL and bound as parameters
/// for the rest of the batch; CONVERT(type, expr) becomes CAST(expr AS type) and CHAR(0) becomes ''.
/// Statements that set variables are assumed not to depend on earlier statements' side effects.
/// </summary>
internal static partial class TSqlBridge
{
    public static async Task<string> PrepareBatchAsync(string sql, NpgsqlConnection connection, List<NpgsqlParameter> parameters, CancellationToken ct)
    {
        string masked = Mask(sql);
        var kept = new StringBuilder();
        var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int start = 0;
        for (int i = 0; i <= masked.Length; i++)
        {
            if (i < masked.Length && masked[i] != ';') continue;
            string statement = sql[start..i], code = masked[start..i];
            start = i + 1;
            if (string.IsNullOrWhiteSpace(code)) continue;

            Match m;
            if ((m = Declare().Match(code)).Success)
            {
                string name = m.Groups["name"].Value, type = PgType(m.Groups["type"].Value);
                types[name] = type;
                await AssignAsync(connection, parameters, name, type, null, statement[m.Length..], ct);
            }
            else if ((m = IfSet().Match(code)).Success)
            {
                string name = m.Groups["name"].Value;
                Group c = m.Groups["cond"];
                string cond = statement.Substring(c.Index, c.Length);
                await AssignAsync(connection, parameters, name, types.GetValueOrDefault(name, "text"), cond, statement[m.Length..], ct);
            }
            else
            {
                kept.Append(statement).Append(';');
            }
        }
        return Translate(kept.ToString());
    }

    // Evaluates the new value of @name through PostgreSQL with the current parameters and binds it.
    private static async Task AssignAsync(NpgsqlConnection connection, List<NpgsqlParameter> parameters, string name, string type,
        string? cond, string expr, CancellationToken ct)
    {
        string value = $"({Translate(expr)})";
        if (cond is not null)
            value = $"CASE WHEN {Translate(cond)} THEN {value} ELSE @{name} END";
        await using var cmd = new NpgsqlCommand($"SELECT CAST({value} AS {type})", connection);
        cmd.Parameters.AddRange(parameters.Select(p => p.Clone()).ToArray());
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        var parameter = new NpgsqlParameter(name, reader.GetValue(0)) { DataTypeName = reader.GetDataTypeName(0) };
        parameters.RemoveAll(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase));
        parameters.Add(parameter);
    }

    /// <summary>CONVERT(type, expr) → CAST(expr AS type); CHAR(0) → '' (PostgreSQL text holds no NUL).</summary>
    public static string Translate(string sql)
    {
        while (true)
        {
            string masked = Mask(sql);
            Match m = Convert().Match(masked);
            if (m.Success)
            {
                int close = Close(masked, m.Index + masked[m.Index..].IndexOf('('));
                sql = $"{sql[..m.Index]}CAST({sql[(m.Index + m.Length)..close]} AS {PgType(m.Groups[1].Value)}){sql[(close + 1)..]}";
                continue;
            }
            m = Char0().Match(masked);
            if (!m.Success) return sql;
            sql = $"{sql[..m.Index]}''{sql[(m.Index + m.Length)..]}";
        }
    }

    /// <summary>A T-SQL type name as PostgreSQL spells it: money is numeric(19,4).</summary>
    public static string PgType(string tsqlType)
    {
        string t = Regex.Replace(tsqlType.Trim().ToLowerInvariant(), @"\s+", "");
        return t == "money" ? "numeric(19,4)" : t;
    }

    // Same-length copy with the contents of string literals and comments blanked, so that pattern
    // matching, statement splitting and parenthesis matching see only code.
    private static string Mask(string sql)
    {
        char[] m = sql.ToCharArray();
        for (int i = 0; i < m.Length; i++)
        {
            if (m[i] == '\'')
            {
                int j = i + 1;
                while (j < m.Length && !(m[j] == '\'' && (j + 1 >= m.Length || m[j + 1] != '\'')))
                    j += m[j] == '\'' ? 2 : 1;
                for (int k = i + 1; k < j && k < m.Length; k++) m[k] = ' ';
                i = j;
            }
            else if (m[i] == '-' && i + 1 < m.Length && m[i + 1] == '-')
            {
                while (i < m.Length && m[i] != '\n') m[i++] = ' ';
            }
        }
        return new string(m);
    }

    private static int Close(string masked, int open)
    {
        int depth = 0;
        for (int i = open; i < masked.Length; i++)
        {
            if (masked[i] == '(') depth++;
            else if (masked[i] == ')' && --depth == 0) return i;
        }
        throw new InvalidOperationException("Unbalanced parentheses in: " + masked[open..]);
    }

    [GeneratedRegex(@"^\s*DECLARE\s+@(?<name>\w+)\s+(?<type>.+?)\s*=", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Declare();

    [GeneratedRegex(@"^\s*IF\s+(?<cond>.+?)\s+SET\s+@(?<name>\w+)\s*=", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex IfSet();

    [GeneratedRegex(@"\bCONVERT\s*\(\s*(\w+(?:\s*\([\s\w,]*\))?)\s*,", RegexOptions.IgnoreCase)]
    private static partial Regex Convert();

    [GeneratedRegex(@"\bCHAR\s*\(\s*0\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex Char0();
}
