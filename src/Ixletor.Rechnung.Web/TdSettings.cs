/*
 * Reads connection strings and database-to-tenant mappings from configuration in Load, then
 * answers per-database lookups from those two dictionaries. GetConnectionString and GetTenantId
 * return an empty string or Guid.Empty when nothing matches, after logging a warning, rather than
 * throwing.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Web;

public sealed class TdSettings : IConnectionStringProvider
{
    /// <summary>
    /// Key of the connection string used for any database that has no entry of its own.
    /// </summary>
    public const string CsNametd45 = "td45";

    public static TdSettings Load(IConfiguration configuration)
    {
        TdSettings settings = new TdSettings();

        IConfigurationSection connectionStrings = configuration.GetSection("ConnectionStrings");
        foreach (IConfigurationSection childSection in connectionStrings.GetChildren())
        {
            // A key with no value is stored as an empty string, so later lookups never yield null.
            settings.ConnectionStrings[childSection.Key] = childSection.Value ?? string.Empty;
        }

        IConfigurationSection tenants = configuration.GetSection("Tenants");
        foreach (IConfigurationSection childSection in tenants.GetChildren())
        {
            string? database = childSection.GetSection("Database").Value;
            string? tenantId = childSection.GetSection("TenantId").Value;

            // A tenant entry missing either field is skipped with a warning instead of failing the
            // whole load.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(database))
            {
                Log.Warning("Mandanteneintrag unvollstaendig und uebersprungen: Database {Database}, TenantId {TenantId}", database, tenantId);
                continue;
            }

            if (!Guid.TryParse(tenantId, out Guid parsedTenantId))
            {
                Log.Warning("Mandant uebersprungen: TenantId ist keine gueltige Guid (Database {Database}, TenantId {TenantId})", database, tenantId);
                continue;
            }

            // Keys are lowercased so that GetTenantId matches any casing, and a later entry
            // overwrites an earlier one for the same name.
            settings.TenantIds[database.ToLower()] = parsedTenantId;
        }

        return settings;
    }

    /// <summary>
    /// Keys keep their configured casing and use the dictionary's default comparer, so lookups here
    /// are case-sensitive, unlike TenantIds.
    /// </summary>
    public Dictionary<string, string> ConnectionStrings { get; } = new Dictionary<string, string>();

    public Dictionary<string, Guid> TenantIds { get; } = new Dictionary<string, Guid>();

    /// <summary>
    /// Looks for the exact database key first, then the td45 entry, then falls back to an empty
    /// string.
    /// </summary>
    public string GetConnectionString(string database)
    {
        if (string.IsNullOrEmpty(database))
        {
            Log.Warning("GetConnectionString ohne Datenbanknamen aufgerufen");
            return string.Empty;
        }

        string connectionString;
        if (ConnectionStrings.TryGetValue(database, out string? configuredConnectionString))
        {
            connectionString = configuredConnectionString;
        }
        else if (ConnectionStrings.TryGetValue(CsNametd45, out string? fallbackConnectionString))
        {
            Log.Warning("Keine Verbindung fuer Datenbank {Database} konfiguriert, Rueckfall auf {FallbackDatabase}", database, CsNametd45);
            connectionString = fallbackConnectionString;
        }
        else
        {
            Log.Warning("Keine Verbindung fuer Datenbank {Database} und kein Rueckfall {FallbackDatabase} konfiguriert", database, CsNametd45);
            connectionString = string.Empty;
        }

        // If the chosen string names no catalog, the requested database is filled in. For example,
        // "Server=a" for database "Kunde1" gains "Initial Catalog=Kunde1". From an empty string,
        // only the catalog is set.
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
        if (string.IsNullOrEmpty(builder.InitialCatalog))
        {
            builder.InitialCatalog = database;
        }

        return builder.ConnectionString;
    }

    public Guid GetTenantId(string database)
    {
        if (string.IsNullOrEmpty(database))
        {
            Log.Warning("GetTenantId ohne Datenbanknamen aufgerufen");
            return Guid.Empty;
        }

        // Lowercased to match the keys written by Load.
        if (TenantIds.TryGetValue(database.ToLower(), out Guid tenantId))
        {
            return tenantId;
        }

        Log.Warning("Kein Mandant fuer Datenbank {Database} konfiguriert, gerendert wird mit dem Standard-Mandanten", database);
        // Guid.Empty is returned when no tenant is configured for this database.
        return Guid.Empty;
    }
}
