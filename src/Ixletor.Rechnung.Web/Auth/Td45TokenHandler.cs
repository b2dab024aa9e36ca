/*
 * Checks a login token against a tenant database and returns the claims of the matching user. The
 * public Get splits the input in ParseToken into a Guid and a database key, then the protected Get
 * resolves a connection string and runs the stored procedure dbo.proctblPflegerTokenCheck. It
 * reads the procedure's output parameters into claims and adds name claims from GetPflegerClaims
 * over the same open connection. Failures in the lookup are logged and yield an empty array
 * instead of an exception.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Claims;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Web.Auth
{
    /// <summary>
    /// Handler um einen Login Token zu pruefen und Claimsk, zurueckzugeben
    /// </summary>
    /// <param name="settings"></param>
    public class Td45TokenHandler(TdSettings settings, ILogger<Td45TokenHandler> logger) : ITokenHandler
    {
        private TdSettings settings = settings;
        private ILogger<Td45TokenHandler> logger = logger;

        /// <summary>
        /// Get<see cref="Claim"/>'s from Token
        /// </summary>
        /// <param name="tokenWithTenant"></param>
        /// <returns></returns>
        public async Task<Claim[]> Get(string tokenWithTenant)
        {
            (Guid token, string dbKey) = ParseToken(tokenWithTenant);

            // An empty Guid means neither parse in ParseToken succeeded, so no database is queried
            // and the caller gets no claims.
            if (token == Guid.Empty)
            {
                logger.LogWarning("no token");
                return [];
            }

            return await Get(token, dbKey);
        }

        /// <summary>
        /// <param name="tokenWithTenant"></param>
        /// </summary>
        protected (Guid token, string dbKey) ParseToken(string tokenWithTenant)
        {
            logger.LogDebug("Parsetoken");

            string database = string.Empty;
            Guid t = Guid.Empty;

            // The combined token-and-database form is tried first; a bare Guid is accepted only
            // when that fails.
            if (GuidWithDatabaseParser.Parse(tokenWithTenant, out Guid token, out string db))
            {
                logger.LogDebug("GuidWithDatabaseParser {db}", db);
                t = token;
                database = db;
            }
            else if (Guid.TryParse(tokenWithTenant, out Guid onlytoken))
            {
                logger.LogDebug("Guid");
                t = onlytoken;

                // Ansonsten aus Config laden wenn nur einer vorhanden
                if (settings.ConnectionStrings.Count == 1)
                {
                    database = settings.ConnectionStrings.First().Key;
                }
            }

            if (t == Guid.Empty)
            {
                logger.LogWarning("Failed to parse token");
            }
            return (t, database);
        }


        /// <summary>
        /// Get<see cref="Claim"/>'s from Table
        /// </summary>
        /// <param name="token"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        protected virtual async Task<Claim[]> Get(Guid token, string database)
        {
            List<Claim> claims = [];

            // Without a database key there is no connection to query, so the token is treated as
            // invalid.
            if (string.IsNullOrEmpty(database))
            {
                logger.LogWarning("no database");
                return [];
            }

            logger.LogDebug("Check if Token valid");
            try
            {
                string? connectionString = settings.GetConnectionString(database);

                if (string.IsNullOrEmpty(connectionString))
                {
                    logger.LogWarning("Failed to get connectionstring '{database}'", database);
                    return [];
                }
                using SqlConnection connection = new(connectionString);
                await connection.OpenAsync();
                using SqlCommand command = new("dbo.proctblPflegerTokenCheck", connection);
                command.CommandType = CommandType.StoredProcedure;
                // The token is the only input; the procedure fills the other four parameters,
                // which are read back after execution.
                command.Parameters.Add(new SqlParameter("@Token", SqlDbType.UniqueIdentifier) { Value = token, Direction = ParameterDirection.Input });
                command.Parameters.Add(new SqlParameter("@PflegerId", SqlDbType.Int) { Direction = ParameterDirection.Output });
                command.Parameters.Add(new SqlParameter("@SeniorId", SqlDbType.Int) { Direction = ParameterDirection.Output });
                command.Parameters.Add(new SqlParameter("@HostId", SqlDbType.Int) { Direction = ParameterDirection.Output });
                command.Parameters.Add(new SqlParameter("@UseCase", SqlDbType.Int) { Direction = ParameterDirection.Output });
                var rows = await command.ExecuteNonQueryAsync();
                int? patientId = null;
                int? hostId = null;
                // An output the procedure leaves as SQL NULL comes back as DBNull, so these type
                // checks decide what is present: PflegerId and UseCase are required, while
                // SeniorId and HostId are each optional but at least one must be set.
                if (command.Parameters["@PflegerId"].Value.GetType() != typeof(int))
                {
                    logger.LogError("no value for @PflegerId ");
                    return [];
                }
                if (command.Parameters["@SeniorId"].Value.GetType() == typeof(int))
                {
                    patientId = (int)command.Parameters["@SeniorId"].Value;
                }
                if (command.Parameters["@HostId"].Value.GetType() == typeof(int))
                {
                    hostId = (int)command.Parameters["@HostId"].Value;
                }
                // If the token resolves to neither a patient nor a host, the login is rejected.
                if (patientId == null && hostId == null)
                {
                    logger.LogError("no value for @SeniorId or @HostId");
                    return [];
                }
                if (command.Parameters["@UseCase"].Value.GetType() != typeof(int))
                {
                    logger.LogError("no value for @UseCase ");
                    return [];
                }
                int pflegerId = (int)command.Parameters["@PflegerId"].Value;
                int useCase = (int)command.Parameters["@UseCase"].Value;
                                claims.Add(new Claim(TdClaimTypes.Db, database));

                claims.Add(new Claim(TdClaimTypes.PflegerId, $"{pflegerId}"));
                if (patientId != null)
                {
                    claims.Add(new Claim(TdClaimTypes.PatientId, $"{patientId}"));
                }
                if (hostId != null)
                {
                    claims.Add(new Claim(TdClaimTypes.HostId, $"{hostId}"));
                }
                // A use case of None (0) adds no claim; for example Rechnung (201) adds the claim
                // "201".
                if (useCase != (int)TdUseCases.None)
                {
                    claims.Add(new Claim(TdClaimTypes.UseCase, $"{useCase}"));
                }
                // The session id is a new random Guid on each successful check, so two checks of
                // the same token give different session ids.
                claims.Add(new Claim(TdClaimTypes.SessionId, Guid.NewGuid().ToString()));
                // Reuses the connection opened above; if the user row is missing, only the name
                // claims are left out and the others are kept.
                claims.AddRange(await GetPflegerClaims(connection, pflegerId));

            }
            catch (Exception ex)
            {
                // Any error while connecting, querying or casting drops all claims gathered so
                // far.
                logger.LogError(ex, "Check Token");
                return [];
            }

            // Claims with an empty value are dropped here, for example a name stored as an empty
            // string.
            return [.. claims.Where(x => !string.IsNullOrEmpty(x.Value))];
        }

        private async Task<Claim[]> GetPflegerClaims(SqlConnection c, int pflegerId)
        {
            // The user id is passed as a parameter rather than placed in the SQL text.
            string sql = "Select p.Nachname as PNachname, p.Vorname as PVorname, dbo.fnTdPValue(p.PflegerID) as PValue from tblPfleger p Where p.PflegerID = @pflegerid";
            using var cmd = new SqlCommand(sql, c);
            cmd.Parameters.Add(new SqlParameter("@pflegerid", SqlDbType.Int) { Value = pflegerId });
            var reader = await cmd.ExecuteReaderAsync();
            // Only the first row is read; no row means no name claims.
            if (!reader.Read())
            {
                logger.LogWarning("Failed to read '{pflegerId}'", pflegerId);
                return [];
            }
            // A NULL or non-string column becomes "???", while an empty string stays empty and is
            // filtered out later in Get.
            var claims = new Claim[]
            {
                    new Claim(TdClaimTypes.FamilyName, $"{reader["PNachname"] as string ?? "???"}"),
                    new Claim(TdClaimTypes.GivenName, $"{reader["PVorname"] as string ?? "???"}"),
            };
            reader.Close();
            return claims;
        }

    }
}
