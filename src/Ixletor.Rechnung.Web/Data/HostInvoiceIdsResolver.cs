using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Klient.Reporting;

/// <summary>
/// Reads the invoice ids that the administration program stored for a host in htblRechnungID
/// (TaskID is the host id).
/// </summary>
public sealed class HostInvoiceIdsResolver(IConnectionStringProvider connectionStrings, ILogger<HostInvoiceIdsResolver> logger)
{
    private const string Sql = "SELECT RechnungID FROM htblRechnungID WHERE TaskID = @HostId";

    public async Task<int[]> ResolveAsync(int hostId, string database, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionStrings.GetConnectionString(database));
        await connection.OpenAsync(ct);

        var cmd = new CommandDefinition(Sql, new { HostId = hostId }, cancellationToken: ct);
        int[] ids = (await connection.QueryAsync<int>(cmd)).ToArray();

        logger.LogDebug("{Anzahl} Rechnungs-ID(s) fuer Host {HostId} gelesen (Database {Database})", ids.Length, hostId, database);
        return ids;
    }
}
