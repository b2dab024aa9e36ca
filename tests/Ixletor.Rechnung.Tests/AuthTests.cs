/*
 * Tests the token parser, the token handler's refusals and the fallback rules of the connection
 * strings. All settings are built from in-memory configuration through TdSettings.Load.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Ixletor.Rechnung.Web;
using Ixletor.Rechnung.Web.Auth;

namespace Ixletor.Rechnung.Tests;

public class AuthTests
{
    /// <summary>
    /// Each pair becomes a configuration key and value; a key such as "ConnectionStrings:a"
    /// supplies the connection string named "a".
    /// </summary>
    private static TdSettings Settings(params (string Key, string Value)[] values)
        => TdSettings.Load(new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value)))
            .Build());

    [Fact]
    public void Parses_only_guid_tilde_database()
    {
        var guid = Guid.NewGuid();

        Assert.True(GuidWithDatabaseParser.Parse($"{guid}~td45", out var token, out var database));
        Assert.Equal((guid, "td45"), (token, database));
        // Rejected forms: no separator, an empty database, a third part, a first part that is no
        // GUID, and the empty string.
        Assert.All(new[] { guid.ToString(), $"{guid}~", $"{guid}~td45~x", "kein-token~td45", "" },
            text => Assert.False(GuidWithDatabaseParser.Parse(text, out _, out _)));
    }

    [Fact]
    public async Task Token_handler_refuses_without_token_database_or_server()
    {
        // Two databases: a bare token names none. The server behind them is not reachable.
        var settings = Settings(("ConnectionStrings:a", "Data Source=127.0.0.1,1;Initial Catalog=a"), ("ConnectionStrings:b", "Data Source=127.0.0.1,1"));
        var handler = new Td45TokenHandler(settings, NullLogger<Td45TokenHandler>.Instance);

        Assert.Empty(await handler.Get("kein-token"));
        Assert.Empty(await handler.Get(Guid.NewGuid().ToString()));
        Assert.Empty(await handler.Get($"{Guid.NewGuid()}~a"));
    }

    [Fact]
    public void Connection_string_falls_back_to_td45_with_the_requested_catalog()
    {
        var settings = Settings(("ConnectionStrings:td45", "Data Source=db1,55433"), ("ConnectionStrings:fest", "Data Source=db2;Initial Catalog=eigen"));

        // "td46" is not configured, so the td45 string is used with its server "db1,55433" kept
        // and its catalog set to the requested name "td46".
        var fallback = new SqlConnectionStringBuilder(settings.GetConnectionString("td46"));
        Assert.Equal(("db1,55433", "td46"), (fallback["Data Source"], fallback.InitialCatalog));
        Assert.Equal("eigen", new SqlConnectionStringBuilder(settings.GetConnectionString("fest")).InitialCatalog);
        // An empty database name gives an empty connection string rather than the fallback.
        Assert.Equal("", settings.GetConnectionString(""));
        // Even with no connection strings configured at all, the requested name still ends up as
        // the catalog.
        Assert.Equal("x", new SqlConnectionStringBuilder(Settings().GetConnectionString("x")).InitialCatalog);
    }
}
