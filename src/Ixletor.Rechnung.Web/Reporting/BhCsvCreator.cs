/*
 * Builds a BH CSV export and a matching cover-sheet PDF (Deckblatt) for a single invoice in the
 * given database. Both public generators go through LoadData. LoadData reads the invoice's raw
 * data from the repository and queries SQL Server for per-client BH service IDs and the facility
 * ID. It then turns each effective line item into one or more CSV rows, splitting a line item's
 * period around the same client's absence items, and validates the finished model. WriteCsvFile
 * serializes the rows with CsvHelper. The class keeps no state between calls beyond its injected
 * dependencies.
 */
using System.Collections.Frozen;
using System.Data;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using CsvHelper;
using Dapper;
using FluentValidation;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Provider;
using Ixletor.Rechnung.Rendering;
using Ixletor.Rechnung.Web.Data.DbModels;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Web.Reporting;

public class BhCsvCreator(IConnectionStringProvider connectionStringProvider, IInvoiceRepository invoiceRepository, IInvoiceProvider invoiceProvider, TdSettings settings, ILogger<BhCsvCreator> logger)
{
    private readonly IConnectionStringProvider connectionStringProvider = connectionStringProvider;
    private readonly IInvoiceRepository invoiceRepository = invoiceRepository;
    private readonly IInvoiceProvider invoiceProvider = invoiceProvider;
    private readonly TdSettings settings = settings;
    private readonly ILogger<BhCsvCreator> logger = logger;

    /// <summary>
    /// Validation in LoadData throws before WriteCsvFile runs, so a failing invoice writes nothing
    /// to target; the stream is left open for the caller.
    /// </summary>
    public async Task GenerateCsv(int invoiceId, string database, Stream target, CancellationToken ct = default)
    {
        logger.LogDebug("BH-CSV wird erzeugt (InvoiceId {InvoiceId}, Database {Database})", invoiceId, database);
        BhCsvModel data = await LoadData(invoiceId, database, ct);
        WriteCsvFile(data, target);
        logger.LogInformation("BH-CSV erzeugt: {Zeilen} Zeile(n) (InvoiceId {InvoiceId}, Database {Database})", data.DataRows.Count, invoiceId, database);
    }

    /// <summary>
    /// Erzeugt das Deckblatt zum BH-CSV als PDF.
    /// </summary>
    public async Task GenerateDeckblattPdf(int invoiceId, string database, Stream target, CancellationToken ct = default)
    {
        logger.LogDebug("BH-Deckblatt wird erzeugt (InvoiceId {InvoiceId}, Database {Database})", invoiceId, database);
        BhDeckblattReportModel model = await BuildDeckblattModel(invoiceId, database, ct);
        // The tenant ID is resolved from the database name, so the cover-sheet layout depends on
        // which database the invoice comes from.
        BhDeckblattDocument document = invoiceProvider.GetDeckblattDocument(settings.GetTenantId(database), model);
        document.GeneratePdf(target);
        logger.LogDebug("BH-Deckblatt erzeugt (InvoiceId {InvoiceId}, Database {Database})", invoiceId, database);
    }

    /// <summary>
    /// The invoice raw data is loaded twice here, once directly and once inside LoadData, and both
    /// copies feed the assembler.
    /// </summary>
    public async Task<BhDeckblattReportModel> BuildDeckblattModel(int invoiceId, string database, CancellationToken ct = default)
    {
        logger.LogDebug("Deckblatt-Modell wird aufgebaut (InvoiceId {InvoiceId}, Database {Database})", invoiceId, database);
        RechnungRohdaten rohdaten = await invoiceRepository.LoadAsync([invoiceId], database, ct);
        BhCsvModel data = await LoadData(invoiceId, database, ct);
        return BhDeckblattAssembler.Build(rohdaten, data);
    }

    private async Task<BhCsvModel> LoadData(int invoiceId, string database, CancellationToken ct = default)
    {
        // The repository takes a collection of IDs; only this one invoice is requested.
        RechnungRohdaten invoiceData = await invoiceRepository.LoadAsync([invoiceId], database, ct);

        // The connection is opened per call and disposed when the method returns, after both
        // queries below have run.
        await using SqlConnection cn = new(connectionStringProvider.GetConnectionString(database));
        await cn.OpenAsync(ct);

        // The query returns one row per client line item linked to the invoice. The left join
        // yields null ID columns for clients without a BH-ID entry, and a client with several line
        // items appears several times.
        const string query = """
                             select r.RNummer, sbhl.* from tblRechnung r
                                     inner join tblBezugspersonRechnungsPosten brp on r.RechnungID = brp.RechnungID
                                     inner join tblSeniorRechnungsPosten srp on srp.SenRechnungsPostenID = brp.SenRechnungsPostenID
                                     left join tblSeniorBHLeistungIDs sbhl on srp.SeniorID = sbhl.SeniorID
                                 WHERE r.RechnungID = @InvoiceId
                             """;

        CommandDefinition cmd = new(query, new { InvoiceId = invoiceId }, flags: CommandFlags.Buffered, cancellationToken: ct);

        // Only the first result set is read; the extra RNummer column is mapped only if
        // BhLeistungsIds has a matching property.
        await using SqlMapper.GridReader result = await cn.QueryMultipleAsync(cmd);

        List<BhLeistungsIds> bhLeistungsIds = (await result.ReadAsync<BhLeistungsIds>()).ToList();

        // Coalescing to an empty string makes a missing setting and an empty setting both fail the
        // check below.
        const string queryEinrichtung = "select coalesce(dbo.tdGetEinstellungGlobal('EinrichtungBHLeistungID'),'')";

        CommandDefinition cmdEinrichtungId = new(queryEinrichtung, flags: CommandFlags.Buffered, cancellationToken: ct);

        string? einrichtungId = (await cn.QueryAsync<string>(cmdEinrichtungId)).FirstOrDefault();

        if (string.IsNullOrEmpty(einrichtungId))
        {
            throw new FormatException("Keine Einrichtung BH Leistung ID gefunden!");
        }

        var data = new BhCsvModel();

        // Every line item is first converted to its effective form for the PflegeBeihilfe invoice
        // type; all later amounts and splits use these converted items.
        List<Rechnungsposten> posten = invoiceData.Rechnungsposten
            .Select(p => InvoiceAssembler.EffectivePosten(p, InvoiceType.PflegeBeihilfe))
            .ToList();

        logger.LogDebug("BH-Daten geladen (InvoiceId {InvoiceId}): {Posten} Posten, {LeistungsIds} Leistungs-ID-Zuordnung(en)", invoiceId, posten.Count, bhLeistungsIds.Count);

        // Abwesenheiten je Senior: Posten mit "Abw." in der Bezeichnung und gültigem Zeitraum ("DD.MM.JJJJ - DD.MM.JJJJ").
        ILookup<int, (DateOnly Von, DateOnly Bis)> abwesenheiten = posten
            .Where(p => IsAbwesenheit(p.Bezeichnung))
            .Select(p => (SeniorZu: invoiceData.SeniorZuordnungen.FirstOrDefault(x => x.SenRechnungsPostenID == p.SenRechnungsPostenID),
                          Ok: TryParseZeitraum(p.Bezeichnung2, out DateOnly von, out DateOnly bis),
                          Von: von,
                          Bis: bis))
            .Where(x => x.SeniorZu is not null && x.Ok)
            .ToLookup(x => x.SeniorZu!.SeniorID, x => (x.Von, x.Bis));

        // Any line item that can't be matched to a client, a birth date or a date range aborts the
        // whole export with a FormatException rather than skipping the item.
        foreach (Rechnungsposten rechnungsposten in posten)
        {
            // First throws if the raw data holds no invoice header.
            string rechnungsNummer = invoiceData.Rechnungen.First().RNummer;
            SeniorZuordnung? seniorZu = invoiceData.SeniorZuordnungen.FirstOrDefault(x => x.SenRechnungsPostenID == rechnungsposten.SenRechnungsPostenID);
            if (seniorZu is null)
            {
                logger.LogWarning("Rechnungsposten {BPeRechnungsPostenID} (SenRechnungsPostenID {SenRechnungsPostenID}) ist keinem Klienten zugeordnet (InvoiceId {InvoiceId}, Database {Database})", rechnungsposten.BPeRechnungsPostenID, rechnungsposten.SenRechnungsPostenID, invoiceId, database);
                throw new FormatException("Rechnungsposten konnte keinem Klienten zugeordnet werden!");
            }
            if (!seniorZu.Geburtsdatum.HasValue)
            {
                logger.LogWarning("Klient {SeniorID} hat kein Geburtsdatum (InvoiceId {InvoiceId}, Database {Database})", seniorZu.SeniorID, invoiceId, database);
                throw new FormatException($"Klient {seniorZu.Nachname} {seniorZu.Vorname} ({seniorZu.SeniorID}) hat kein Geburtsdatum!");
            }

            // Null when the client has no BH-ID row; the IDs below then fall back to an empty
            // string.
            BhLeistungsIds? bewohnerLeistungIds = bhLeistungsIds.FirstOrDefault(x => x.SeniorId == seniorZu.SeniorID);

            bool isEigenmittelOrTaschengeld = LineItemMarking.IsEigenerlagStr(rechnungsposten.Bezeichnung) || LineItemMarking.IsTaschengeldStr(rechnungsposten.Bezeichnung);

            // von and bis stay null when the period covers exactly one calendar month, whether
            // parsed or built from Jahr/Periode. They are set only for a parsed range that doesn't
            // start on day 1 or doesn't end on the month's last day, e.g. day 5 to month end.
            DateOnly? von = null;
            DateOnly? bis = null;

            if (!TryParseZeitraum(rechnungsposten.Bezeichnung2, out DateOnly rangVon, out DateOnly rangBis))
            {
                if (rechnungsposten.Jahr is null || rechnungsposten.Periode is null)
                {
                    logger.LogWarning("Rechnungsposten {BPeRechnungsPostenID} hat weder Zeitraum noch Jahr/Periode (InvoiceId {InvoiceId}, Database {Database})", rechnungsposten.BPeRechnungsPostenID, invoiceId, database);
                    throw new FormatException($"Der Rechnungsposten {rechnungsposten.BPeRechnungsPostenID}:{rechnungsposten.Bezeichnung} hat kein Datum");
                }

                // Periode is used as the month number, so a value outside 1–12 makes the DateOnly
                // constructor throw.
                rangVon = new DateOnly(rechnungsposten.Jahr.Value, rechnungsposten.Periode.Value, 1);
                rangBis = new DateOnly(rechnungsposten.Jahr.Value, rechnungsposten.Periode.Value, DateTime.DaysInMonth(rangVon.Year, rangVon.Month));
            }
            else if (rangVon.Day != 1 || rangBis.Day != DateTime.DaysInMonth(rangBis.Year, rangBis.Month))
            {
                von = rangVon;
                bis = rangBis;
            }

            // Eigenmittel/Taschengeld und Abwesenheits-Posten werden nicht aufgeteilt.
            List<(DateOnly Von, DateOnly Bis)> teile = isEigenmittelOrTaschengeld || IsAbwesenheit(rechnungsposten.Bezeichnung)
                ? []
                : SplitUmAbwesenheiten(rangVon, rangBis, abwesenheiten[seniorZu.SeniorID]);

            // Kein kollidierender Zeitraum (oder nicht aufteilbar): ein Datensatz für den ganzen Posten, Anzahl unverändert.
            List<(Rechnungsposten Posten, DateOnly? Von, DateOnly? Bis)> datensaetze = teile.Count == 0 || (teile.Count == 1 && teile[0] == (rangVon, rangBis))
                ? [(rechnungsposten, von, bis)]
                : teile.Zip(VerteileAnz(rechnungsposten.Anz, teile), (t, anz) => (rechnungsposten with { Anz = anz }, (DateOnly?)t.Von, (DateOnly?)t.Bis)).ToList();

            // When the range is split, each part carries a copy of the line item with its share of
            // Anz. LeistungVon/LeistungBis then hold the part's bounds, while VonMonat/BisMonat
            // keep the whole range. If the clipped absences remove nothing from the range
            // (including a client with no absences, since the lookup returns an empty sequence),
            // one unsplit record is produced. An absence covering the whole range yields no parts
            // and also one unsplit record.
            foreach ((Rechnungsposten teilPosten, DateOnly? teilVon, DateOnly? teilBis) in datensaetze)
            {
                // These defaults remain for Eigenmittel rows: no VAT, rate 0, no tariff code and a
                // null quantity.
                decimal mwst = 0;
                decimal mwstSatz = 0;
                decimal? anzFuerSatz = null;
                decimal taggewSatz;

                string tarif = string.Empty;
                string tarifName;
                string nummer;

                if (isEigenmittelOrTaschengeld)
                {
                    tarifName = "Dauerforderung Eigenmittel";
                    nummer = bewohnerLeistungIds?.Eigenmittel ?? string.Empty;
                    // The sign is inverted, so a positive own-funds amount is exported as a
                    // negative net value.
                    taggewSatz = -InvoiceAmountCalculator.NetAmount(teilPosten);
                }
                else
                {
                    mwstSatz = teilPosten.MwSt;
                    taggewSatz = InvoiceAmountCalculator.NetAmount(teilPosten);
                    mwst = InvoiceAmountCalculator.LineVatAmount(teilPosten);

                    // The quantity takes the sign of the net amount, e.g. Anz 3 with net -90 is
                    // exported as -3.
                    anzFuerSatz = taggewSatz < 0 ? teilPosten.Anz * -1 : teilPosten.Anz;

                    (tarif, tarifName) = GetTarifBezeichnung(teilPosten.Bezeichnung, mwstSatz);

                    nummer = bewohnerLeistungIds?.Verpflegskosten ?? string.Empty;
                }

                var row = new BhCsvModel.BhCsvRow(
                    rechnungsNummer,
                    LeistungsId: nummer,
                    Tarifcode: tarif,
                    MengeAnzahl: anzFuerSatz,
                    Netto: taggewSatz,
                    Vorsteuer: mwst,
                    Vorsteuersatz: mwstSatz,
                    VonMonat: rangVon,
                    BisMonat: rangBis,
                    Leistungsbezeichnung: tarifName,
                    Person: $"{seniorZu.Nachname} {seniorZu.Vorname}, {seniorZu.Geburtsdatum:dd.MM.yyyy}",
                    Rechnungssteller: einrichtungId,
                    Empty: string.Empty,
                    LeistungVon: teilVon,
                    LeistungBis: teilBis
                );

                data.DataRows.Add(row);
            }
        }

        // Two spaces separate the names. With no Pfleger, both parts are null and the result is
        // just the two spaces, because string concatenation treats null as empty.
        data.KontaktName = invoiceData.Pfleger.FirstOrDefault()?.Nachname + "  " + invoiceData.Pfleger.FirstOrDefault()?.Vorname;

        // Validation runs over the complete model, and ValidateAndThrowAsync throws a
        // ValidationException on the first failing set of rules.
        BhCsvModelValidator validator = new();
        await validator.ValidateAndThrowAsync(data, ct);
        logger.LogDebug("BH-Modell validiert: {Zeilen} Zeile(n) (InvoiceId {InvoiceId}, Database {Database})", data.DataRows.Count, invoiceId, database);

        return data;
    }

    /// <summary>
    /// Abwesenheits-Posten enthalten "Abw." in der Bezeichnung.
    /// </summary>
    private static bool IsAbwesenheit(string bezeichnung)
        => bezeichnung.Contains("Abw.");

    /// <summary>
    /// Teilt den Zeitraum <paramref name="von"/>-<paramref name="bis"/> an den Tagen der <paramref name="abwesenheiten"/> auf.
    /// Abwesenheiten ohne Überschneidung mit dem Zeitraum lassen ihn unverändert.
    /// </summary>
    internal static List<(DateOnly Von, DateOnly Bis)> SplitUmAbwesenheiten(DateOnly von, DateOnly bis, IEnumerable<(DateOnly Von, DateOnly Bis)> abwesenheiten)
    {
        // Absences are clipped to those overlapping the range and walked in start order while
        // beginn tracks the first uncovered day. Example: range days 1–30 with an absence on days
        // 10–12 gives parts 1–9 and 13–30.
        List<(DateOnly Von, DateOnly Bis)> teile = [];
        DateOnly beginn = von;

        foreach ((DateOnly ausVon, DateOnly ausBis) in abwesenheiten
                     .Where(a => a.Von <= bis && a.Bis >= von)
                     .OrderBy(a => a.Von))
        {
            if (ausVon > beginn)
            {
                teile.Add((beginn, ausVon.AddDays(-1)));
            }
            // An absence that ends before beginn (fully inside an earlier one) doesn't move beginn
            // back, so overlapping absences still produce disjoint parts.
            if (ausBis >= beginn)
            {
                beginn = ausBis.AddDays(1);
            }
        }

        // If absences cover everything up to bis, no trailing part is added, and a fully covered
        // range returns an empty list.
        if (beginn <= bis)
        {
            teile.Add((beginn, bis));
        }

        return teile;
    }

    /// <summary>
    /// Verteilt die Anzahl anteilig zur Tage-Anzahl (Rundung auf 4 Dezimalstellen, der Restanteil landet im letzten Teil).
    /// </summary>
    internal static List<decimal> VerteileAnz(decimal anz, IReadOnlyList<(DateOnly Von, DateOnly Bis)> teile)
    {
        // Day counts are inclusive, so a single-day part counts as 1.
        List<int> tage = teile.Select(t => t.Bis.DayNumber - t.Von.DayNumber + 1).ToList();
        decimal gesamt = tage.Sum();
        // Example: Anz 2 over parts of 9 and 18 days (27 total) gives 0.6667 for the first part
        // and 2 - 0.6667 = 1.3333 for the last, so the parts always sum exactly to anz. Math.Round
        // here uses banker's rounding.
        List<decimal> zugeteilt = tage.SkipLast(1).Select(t => Math.Round(anz * t / gesamt, 4)).ToList();
        zugeteilt.Add(anz - zugeteilt.Sum());
        return zugeteilt;
    }

    /// <summary>
    /// Liest einen Zeitraum im Format "DD.MM.JJJJ - DD.MM.JJJJ".
    /// </summary>
    private static bool TryParseZeitraum(string? text, out DateOnly von, out DateOnly bis)
    {
        von = default;
        bis = default;
        // Splitting on every '-' means the text must contain exactly one hyphen; any other count
        // fails the parse.
        string[]? teile = text?.Split('-', StringSplitOptions.TrimEntries);
        return teile is { Length: 2 }
               && DateOnly.TryParseExact(teile[0], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out von)
               && DateOnly.TryParseExact(teile[1], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out bis);
    }

    /// <summary>
    /// Maps the tariff number from the description to its stage label; numbers outside 1–4 make
    /// GetTarifBezeichnung throw.
    /// </summary>
    private static readonly FrozenDictionary<int, string> TarifBereich = new Dictionary<int, string>
    {
        [1] = "1-3",
        [2] = "4-5",
        [3] = "6-7",
        [4] = "Schwerpunkt"
    }.ToFrozenDictionary();

    /// <summary>
    /// The pattern is anchored at the start, so "Tarif" must begin the description; "Tarif 12"
    /// captures 12, which then isn't in the map.
    /// </summary>
    private static readonly Regex TarifNummer = new(@"^Tarif (?<n>\d+)");

    internal static (string TarifBezeichnung, string TarifName) GetTarifBezeichnung(string beschreibung, decimal mwst)
    {
        Match match = TarifNummer.Match(beschreibung);
        // int.Parse throws an OverflowException for a digit run too large for an int.
        if (!match.Success || !TarifBereich.TryGetValue(int.Parse(match.Groups["n"].Value), out string? stufe))
        {
            throw new FormatException($"Tarif-Bezeichnung konnte nicht zugeordnet werden: \"{beschreibung}\"");
        }

        // "Abw." takes precedence over "DZ". Example: "Tarif 2 DZ" at 10 % VAT gives "BPG 4-5 DZ /
        // V1".
        string kennung = beschreibung.Contains("Abw.") ? " A" : beschreibung.Contains("DZ") ? " DZ" : "";
        // Only exact rates of 10 and 4 add a tax marker; any other rate, including 0, adds none.
        string steuerkennung = mwst == 10 ? " / V1" : mwst == 4 ? " / PH4" : string.Empty;
        string tarif = $"BPG {stufe}{kennung}{steuerkennung}";
        return (tarif, "Verpflegskosten");
    }



    /// <summary>
    /// The StreamWriter leaves target open, and disposing it flushes the buffered CSV text into
    /// target before returning.
    /// </summary>
    internal static void WriteCsvFile(BhCsvModel data, Stream target)
    {
        using (TextWriter writer = new StreamWriter(target, leaveOpen: true))
        {
            // The de-AT culture sets the culture-dependent formatting, such as the comma as
            // decimal separator, and the last argument lets the CsvWriter dispose the
            // StreamWriter.
            using (var csv = new CsvWriter(writer, CultureInfo.GetCultureInfo("de-AT"), false))
            {
                // The custom format drops trailing zeros and grouping, with enough optional digits
                // for decimal's full scale, e.g. 1.50 is written as "1,5".
                csv.Context.TypeConverterOptionsCache.GetOptions<decimal>().Formats = [ "0.############################" ];
                csv.Context.TypeConverterOptionsCache.GetOptions<decimal?>().Formats = [ "0.############################" ];
                csv.Context.RegisterClassMap<BhCsvModel.BhCsvRowMap>();
                csv.WriteRecords(data.DataRows);
            }
        }
    }
}
