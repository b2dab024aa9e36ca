/*
 * Loads all the raw data needed to render a batch of invoices in one database round trip. One SQL
 * batch of six SELECT statements, all filtered by the same invoice ID list, runs on one
 * connection, and its result sets are read back in order into typed lists. Recipients, cost-bearer
 * details, line items, carers and client assignments are not filtered by their own keys but
 * through the invoice IDs, via the line-item or invoice table. The lists are returned together as
 * one RechnungRohdaten record.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Ixletor.Rechnung.Web.Data.DbModels;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Web.Data;

/// <summary>
/// Read-only SQL repository that provides all invoice-related raw data for a
/// single invoice run from the new Ixletor.Rechnung database.
/// There are no writes against the database, and in particular none against
/// the legacy tables.
/// </summary>
public sealed class InvoiceRepository(IConnectionStringProvider connectionStrings, ILogger<InvoiceRepository> logger) : IInvoiceRepository
{
    // All queries below run in a single connection with multiple result sets
    // (QueryMultipleAsync) and are based on the legacy procedure
    // procXMLRechnungOut.sql plus htblSenior. All table
    // accesses use the Ixletor.Rechnung DB schema (tbl* capitalisation).
    private const string Sql = """
        -- 1) Rechnungen
        -- RNummer ist in der DB nullable, Rechnung.RNummer aber nicht: eine noch nicht
        -- nummerierte Rechnung schleuste sonst null bis in Dateinamen, Fusszeile
        -- ("RNr.: ...") und QR-Verwendungszweck durch. Hier an der Quelle abfangen.
        SELECT RechnungID, ISNULL(RNummer, '') AS RNummer, Datum, PflegerID, RechnungsText
        FROM tblRechnung
        WHERE RechnungID IN @InvoiceIds;

        -- 2) Bezugspersonen (Empfaenger-Adresse) - Land-Ausblend-Logik wie procXMLRechnungOut.sql Zeile 53ff
        DECLARE @LandAusblenden varchar(50) = LTRIM(COALESCE(dbo.tdgeteinstellungglobal('BPersonAnschriftLandAusblenden'), ''));
        IF @LandAusblenden = '' SET @LandAusblenden = '''AT'',''A''';

        SELECT bp.BPersonID, bp.Anrede, bp.Titel, bp.Nachname, bp.Vorname, bp.Feld1, bp.Anschrift, bp.Postleitzahl,
            REPLACE(CAST(CAST(bp.Ort AS VARCHAR(40)) COLLATE SQL_Latin1_General_CP1_CI_AS AS VARCHAR(40)), CHAR(0), '') AS Ort,
            bp.Land, l.Bezeichnung AS LandBezeichnung
        FROM tblBezugspersonen bp
        LEFT OUTER JOIN (
            SELECT Land, MAX(Bezeichnung) AS Bezeichnung FROM tblLand
            WHERE NOT UPPER(Land) IN (SELECT REPLACE(ItemValue,'''','') FROM dbo.fnSplitInRows(@LandAusblenden, ','))
            GROUP BY Land
        ) l ON bp.Land LIKE l.Land
        WHERE bp.BPersonID IN (SELECT DISTINCT BPersonID FROM tblBezugspersonRechnungsPosten WHERE RechnungID IN @InvoiceIds);

        -- 3) Kostentraeger-Info - BLZ/KontoNr-Coalesce wie procXMLRechnungOut.sql Zeile 84ff
        -- KontoID = Debitorennummer, siehe procXMLRechnungOut.sql Zeile 32/91
        SELECT bpkti.BPersonID, bpkti.KTNummer,
            COALESCE(NULLIF(ISNULL(bpkti.BIC,''),''), bpkti.BLZ) AS BLZ,
            COALESCE(NULLIF(ISNULL(bpkti.IBAN,''),''), bpkti.KontoNr) AS KontoNr,
            bpkti.KontoID,
            bpkti.UID
        FROM tblBezugspersonKostenträgerInfo bpkti
        WHERE bpkti.BPersonID IN (SELECT DISTINCT BPersonID FROM tblBezugspersonRechnungsPosten WHERE RechnungID IN @InvoiceIds);

        -- 4) Rechnungspositionen - Bezeichnung-Fallback + Sortierung wie procXMLRechnungOut.sql Zeile 107ff
        SELECT brp.BPeRechnungsPostenID, brp.SenRechnungsPostenID, brp.RechnungID, brp.BPersonID,
            CASE WHEN LEN(COALESCE(brp.Bezeichnung,'')) = 0
                    AND NOT EXISTS (SELECT 1 FROM tblSeniorRechnungsPosten srp WHERE srp.SenRechnungsPostenID = brp.SenRechnungsPostenID)
                THEN 'Allgemeiner Rechnungsposten' ELSE brp.Bezeichnung END AS Bezeichnung,
            brp.Bezeichnung2,
            CONVERT(money, brp.Anz) AS Anz,
            CONVERT(money, brp.NettoBetrag) AS NettoBetrag,
            CONVERT(money, brp.MwSt) AS MwSt,
            CASE
                WHEN brp.Bezeichnung2 LIKE '__.__.____ - __.__.____%'
                    THEN brp.Sortierung + SUBSTRING(brp.Bezeichnung2,20,4) + SUBSTRING(brp.Bezeichnung2,17,2) + SUBSTRING(brp.Bezeichnung2,14,2)
                WHEN brp.Bezeichnung2 LIKE '__.__.____%'
                    THEN brp.Sortierung + SUBSTRING(brp.Bezeichnung2,7,4) + SUBSTRING(brp.Bezeichnung2,4,2) + SUBSTRING(brp.Bezeichnung2,1,2)
                ELSE brp.Sortierung
            END AS Sortierung,
            brp.Periode, brp.Jahr
        FROM tblBezugspersonRechnungsPosten brp
        WHERE brp.RechnungID IN @InvoiceIds;

        -- 5) Pfleger ("bearbeitet von") - bewusst vereinfacht ggue. procXMLRechnungOut.sql Zeile 166ff (siehe Plan)
        SELECT PflegerID, Vorname, Nachname
        FROM tblPfleger
        WHERE PflegerID IN (SELECT DISTINCT PflegerID FROM tblRechnung WHERE RechnungID IN @InvoiceIds);

        -- 6) Senior-Klienten + Gruppierungs-Zuordnung - ersetzt tblSenior + htblSeniorRechnung
        SELECT srp.SeniorID, s.Vorname, s.Nachname, s.SeniorenNummer, s.SeniorenNummer1, v.VNummer1, v.Geburtsdatum,
            brp.SenRechnungsPostenID, brp.RechnungID
        FROM tblSeniorRechnungsPosten srp
        INNER JOIN tblBezugspersonRechnungsPosten brp ON brp.SenRechnungsPostenID = srp.SenRechnungsPostenID
        INNER JOIN tblSenior s ON s.SeniorID = srp.SeniorID
        LEFT OUTER JOIN tblSenior1 v ON v.SeniorID = s.SeniorID
        WHERE brp.RechnungID IN @InvoiceIds;
        """;

    public async Task<RechnungRohdaten> LoadAsync(IReadOnlyCollection<int> invoiceIds, string database, CancellationToken ct = default)
    {
        // An empty ID list returns early, so no connection is opened and no SQL is built with an
        // empty IN list.
        if (invoiceIds.Count == 0)
        {
            logger.LogWarning("LoadAsync ohne Rechnungs-IDs aufgerufen (Database {Database})", database);
            // Empty arrays, not nulls, let callers iterate every collection without null checks;
            // the last argument is left null here as in the normal path.
            return new(
                Array.Empty<DbModels.Rechnung>(), Array.Empty<Bezugsperson>(), Array.Empty<KostentraegerInfo>(),
                Array.Empty<Rechnungsposten>(), Array.Empty<Pfleger>(), Array.Empty<SeniorZuordnung>(), null);
        }

        logger.LogDebug("Rohdaten werden geladen: {Anzahl} Rechnung(en) (Database {Database})", invoiceIds.Count, database);

        // The "await using" declarations are disposed in reverse order when the method ends, so
        // the result reader is closed before the connection.
        await using var connection = new SqlConnection(connectionStrings.GetConnectionString(database));
        await connection.OpenAsync(ct);

        // The anonymous property name InvoiceIds must stay identical to the @InvoiceIds
        // placeholder used by all six statements; passing ct here lets cancellation also stop the
        // running command.
        var cmd = new CommandDefinition(
            commandText: Sql,
            parameters: new { InvoiceIds = invoiceIds },
            cancellationToken: ct);

        // The reader returns the batch's result sets one after another and allows no skipping
        // back.
        await using var multi = await connection.QueryMultipleAsync(cmd);

        // Each ReadAsync consumes the next result set, so these six reads must stay in exactly the
        // order of the SELECTs in Sql. Dapper maps columns to properties by name, so aliases such
        // as Ort, LandBezeichnung or Sortierung must match the model properties.
        var invoices = (await multi.ReadAsync<DbModels.Rechnung>()).ToList();
        var bezugspersonen = (await multi.ReadAsync<Bezugsperson>()).ToList();
        var kostentraeger = (await multi.ReadAsync<KostentraegerInfo>()).ToList();
        var posten = (await multi.ReadAsync<Rechnungsposten>()).ToList();
        var pfleger = (await multi.ReadAsync<Pfleger>()).ToList();
        // The client query joins through the line items, so it returns one row per client line
        // item. A client billed on three items of one invoice appears three times.
        var zuordnungen = (await multi.ReadAsync<SeniorZuordnung>()).ToList();

        logger.LogDebug(
            "Rohdaten geladen (Database {Database}): {Rechnungen} Rechnungen, {Bezugspersonen} Bezugspersonen, {Kostentraeger} Kostentraeger-Infos, {Posten} Posten, {Pfleger} Pfleger, {SeniorZuordnungen} Senior-Zuordnungen",
            database, invoices.Count, bezugspersonen.Count, kostentraeger.Count, posten.Count, pfleger.Count, zuordnungen.Count);

        // Missing invoices are only logged, and the partial data is still returned. For example, a
        // request for {10, 11, 12} where 11 does not exist yields 2 loaded against 3 requested. A
        // repeated ID such as {10, 10} also differs, 1 against 2, because the IN clause matches
        // the row only once.
        if (invoices.Count != invoiceIds.Count)
        {
            logger.LogWarning(
                "{Angefordert} Rechnung(en) angefordert, aber nur {Geladen} in der Datenbank gefunden (Database {Database})",
                invoiceIds.Count, invoices.Count, database);
        }

        // The lists are handed over as loaded. No cross-checking or grouping between them happens
        // in this method.
        return new RechnungRohdaten(invoices, bezugspersonen, kostentraeger, posten, pfleger, zuordnungen, null);
    }
}
