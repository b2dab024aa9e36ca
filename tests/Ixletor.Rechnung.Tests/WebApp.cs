/*
 * A WebApplicationFactory fixture that hosts the web app against the td45 database. The start
 * script runs once per test process, before the first fixture builds its host. The helpers open
 * connections with the app's configured td45 connection string, store a host's invoice selection,
 * create a login token by stored procedure, and sign a client in. Parallel test runs are turned
 * off for the whole assembly, because tests change shared rows such as global settings and
 * selections.
 */
using System.Data;
using System.Diagnostics;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Ixletor.Rechnung.Web;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixletor.Rechnung.Tests;

/// <summary>
/// The web app as its start joins it, on the stand-in td45 database (stubs/td45/start, run once
/// per test run: it loads the sample data afresh).
/// </summary>
public sealed class WebApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// Lazy runs the script at most once per process. If the script fails, the cached exception is
    /// rethrown for every later fixture.
    /// </summary>
    private static readonly Lazy<int> DatabaseStarted = new(() =>
    {
        // Walks up from the test output directory to the folder holding the solution file, where
        // the stubs directory lives.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "IxletorRechnung.slnx")))
            root = root.Parent!;
        // Waits for the script to finish so the database is loaded before the host starts.
        using var start = Process.Start("bash", Path.Combine(root.FullName, "stubs", "td45", "start"));
        start.WaitForExit();
        return start.ExitCode == 0 ? 0 : throw new InvalidOperationException("stubs/td45/start ist fehlgeschlagen");
    });

    /// <summary>
    /// Reading Value forces the script to run before any test uses the factory.
    /// </summary>
    public WebApp() => _ = DatabaseStarted.Value;

    /// <summary>
    /// Returns a closed connection, which callers open or leave to Dapper.
    /// </summary>
    public SqlConnection Connection() => new(Services.GetRequiredService<TdSettings>().GetConnectionString("td45"));

    /// <summary>Stores the invoice selection of a host, as the administration program does.</summary>
    public async Task SelectInvoicesAsync(int hostId, params int[] invoiceIds)
    {
        await using var connection = Connection();
        // The delete first replaces any earlier selection. With no ids, the host ends up with an
        // empty selection.
        await connection.ExecuteAsync("DELETE FROM htblRechnungID WHERE TaskID = @HostId", new { HostId = hostId });
        // Dapper runs the insert once per element of the sequence.
        await connection.ExecuteAsync("INSERT INTO htblRechnungID(RechnungID, TaskID) VALUES (@InvoiceId, @HostId)",
            invoiceIds.Select(id => new { HostId = hostId, InvoiceId = id }));
    }

    /// <summary>Signs a client in through /login with a new token of the administration program.</summary>
    public async Task<HttpResponseMessage> LoginAsync(HttpClient client, int hostId, int useCase = 201, string template = "tdRechnungBH")
    {
        await using var connection = Connection();
        await connection.OpenAsync();
        // The procedure creates a token for the use case and host and returns it in the output
        // parameter.
        await using var command = new SqlCommand("dbo.proctblPflegerTokenCreate", connection) { CommandType = CommandType.StoredProcedure };
        command.Parameters.Add(new SqlParameter("@UseCase", SqlDbType.Int) { Value = useCase });
        command.Parameters.Add(new SqlParameter("@HostId", SqlDbType.Int) { Value = hostId });
        command.Parameters.Add(new SqlParameter("@Token", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output });
        await command.ExecuteNonQueryAsync();
        // The token is sent as "token~database", together with the layout template.
        return await client.GetAsync($"/login?token={command.Parameters["@Token"].Value}~td45&template={template}");
    }

    public async Task<HttpClient> SignedInAsync(int hostId, string template = "tdRechnungBH")
    {
        // No automatic redirects, so tests can read the Location headers. The client keeps the
        // session cookie for later requests.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await LoginAsync(client, hostId, template: template);
        return client;
    }
}
