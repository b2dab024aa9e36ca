/*
 * Tests the BH export against the web app's services and the td45 database, which the shared
 * WebApp fixture prepares. The export covers the CSV rows, the splitting of a period around
 * absences, the mapping of tariff texts to codes, the data-fault messages, and the cover sheet
 * model and PDF. Each creator is resolved from a newly created scope. One test blanks a global
 * setting and restores it to "4711" in a finally block, because the CSV test expects that value in
 * its Rechnungssteller column.
 */
using System.Text;
using Dapper;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Ixletor.Rechnung.Web.Reporting;

namespace Ixletor.Rechnung.Tests;

public class BhCsvTests(WebApp app) : IClassFixture<WebApp>
{
    /// <summary>
    /// Resolves BhCsvCreator from a new DI scope on every call, so two calls in one test yield two
    /// resolutions.
    /// </summary>
    private BhCsvCreator Creator() => app.Services.CreateScope().ServiceProvider.GetRequiredService<BhCsvCreator>();

    /// <summary>
    /// All sample periods lie in 2026, so tests pass only the day and the month.
    /// </summary>
    private static DateOnly Day(int day, int month) => new(2026, month, day);

    [Fact]
    public async Task Csv_has_a_row_per_item_split_around_absences()
    {
        using var csv = new MemoryStream();
        // Writes invoice 588 of database "td45" into memory so the bytes can be decoded and
        // compared row by row.
        await Creator().GenerateCsv(588, "td45", csv);

        // The Tarif 2 DZ line (30 days) has an absence from 10 to 12 November, so it becomes two
        // rows, 1–9 and 13–30. The quantity is shared by present days: 9/27·30 = 10 and 18/27·30 =
        // 20, with net 1000 and 2000. A leading BOM is trimmed and rows split on CRLF, so output
        // with other line ends would fail.
        Assert.Equal(
        [
            "RechnungsNr;LeistungsID;Tarifcode;Menge/Anzahl;Netto;Vorsteuer;Vorsteuersatz;von Monat;bis Monat;Leistungsbezeichnung;Person;Rechnungssteller;;LeistungVon;LeistungBis",
            "R-2026-0588;V-10;BPG 4-5 DZ / V1;10;1000;100;10;202611;202611;Verpflegskosten;Berger Karl, 01.01.1940;4711;;20261101;20261109",
            "R-2026-0588;V-10;BPG 4-5 DZ / V1;20;2000;200;10;202611;202611;Verpflegskosten;Berger Karl, 01.01.1940;4711;;20261113;20261130",
            "R-2026-0588;V-10;BPG 4-5 A / V1;3;240;24;10;202611;202611;Verpflegskosten;Berger Karl, 01.01.1940;4711;;20261110;20261112",
            "R-2026-0588;E-10;;;500;0;0;202611;202611;Dauerforderung Eigenmittel;Berger Karl, 01.01.1940;4711;;;",
            "R-2026-0588;E-10;;;50;0;0;202611;202611;Dauerforderung Eigenmittel;Berger Karl, 01.01.1940;4711;;;",
            "R-2026-0588;V-11;BPG 1-3 / PH4;30;2700;108;4;202611;202611;Verpflegskosten;Auer Maria, 15.03.1945;4711;;;",
            "R-2026-0588;V-11;BPG 1-3;15;300;0;0;202611;202611;Verpflegskosten;Auer Maria, 15.03.1945;4711;;20261101;20261115",
        ], Encoding.UTF8.GetString(csv.ToArray()).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void Absences_split_the_period_and_the_quantity_goes_by_days()
    {
        var november = (Day(1, 11), Day(30, 11));

        // The overlapping absence 11–11 inside 10–12 removes nothing extra. The December absence
        // lies outside the period and is ignored, leaving two pieces.
        Assert.Equal([(Day(1, 11), Day(9, 11)), (Day(13, 11), Day(30, 11))],
            BhCsvCreator.SplitUmAbwesenheiten(november.Item1, november.Item2, [(Day(10, 11), Day(12, 11)), (Day(11, 11), Day(11, 11)), (Day(1, 12), Day(3, 12))]));
        // An absence covering the whole period, and beyond it on both sides, leaves no piece at
        // all.
        Assert.Empty(BhCsvCreator.SplitUmAbwesenheiten(november.Item1, november.Item2, [(Day(30, 10), Day(1, 12))]));
        // One unit over pieces of 1 and 2 days gives 1/3 and 2/3, rounded to four places as 0.3333
        // and 0.6667, which still sum to 1.
        Assert.Equal([0.3333m, 0.6667m], BhCsvCreator.VerteileAnz(1, [(Day(1, 11), Day(1, 11)), (Day(2, 11), Day(3, 11))]));
    }

    [Fact]
    public void Tarif_codes_follow_range_kind_and_rate()
    {
        // The 10 % rate adds the suffix " / V1". The tuple's second part is the service label.
        Assert.Equal(("BPG 4-5 DZ / V1", "Verpflegskosten"), BhCsvCreator.GetTarifBezeichnung("Tarif 2 DZ", 10));
        // "Abw." yields the "A" variant even though "DZ" is also in the text. Rate 4 yields the
        // suffix "PH4".
        Assert.Equal("BPG 1-3 A / PH4", BhCsvCreator.GetTarifBezeichnung("Tarif 1 Abw. DZ", 4).TarifBezeichnung);
        // Tarif 4 maps to one code with no rate suffix.
        Assert.Equal("BPG Schwerpunkt", BhCsvCreator.GetTarifBezeichnung("Tarif 4", 20).TarifBezeichnung);
        // An unknown tariff number, or text that does not start with "Tarif", is a
        // FormatException.
        Assert.All(new[] { "Tarif 5", "Pauschale Tarif 1" }, text => Assert.Throws<FormatException>(() => BhCsvCreator.GetTarifBezeichnung(text, 10)));
    }

    [Fact]
    public async Task Data_faults_stop_the_export_with_their_message()
    {
        var creator = Creator();
        // Streams to Stream.Null because only the exception message matters.
        async Task<string> Fault(int invoiceId) => (await Assert.ThrowsAsync<FormatException>(() => creator.GenerateCsv(invoiceId, "td45", Stream.Null))).Message;

        Assert.Equal("Rechnungsposten konnte keinem Klienten zugeordnet werden!", await Fault(589));
        Assert.Equal("Klient Lang Rosa (13) hat kein Geburtsdatum!", await Fault(592));
        Assert.Equal("Der Rechnungsposten 13:Tarif 1 hat kein Datum", await Fault(593));
        // The cover sheet raises a ValidationException with exactly one error, not a
        // FormatException.
        var invalid = await Assert.ThrowsAsync<ValidationException>(() => creator.GenerateDeckblattPdf(591, "td45", Stream.Null));
        Assert.Equal("Für Ortner Franz, 30.06.1950 ist keine BH-Leistungs-ID hinterlegt!", Assert.Single(invalid.Errors).ErrorMessage);

        await using var connection = app.Connection();
        const string SetBhId = "UPDATE tblEinstellungGlobal SET Wert = @Wert WHERE Name = @Name";
        // Blanking the facility's BH id makes the otherwise valid invoice 588 fail.
        await connection.ExecuteAsync(SetBhId, new { Wert = "", Name = "EinrichtungBHLeistungID" });
        try
        {
            Assert.Equal("Keine Einrichtung BH Leistung ID gefunden!", await Fault(588));
        }
        finally
        {
            // Restores the value even when the assertion fails, because later tests read the same
            // database.
            await connection.ExecuteAsync(SetBhId, new { Wert = "4711", Name = "EinrichtungBHLeistungID" });
        }
    }

    [Fact]
    public async Task Cover_sheet_groups_lines_and_prints_the_amounts()
    {
        var model = await Creator().BuildDeckblattModel(588, "td45");

        // Cover lines group by tariff text and keep the day unit. Tarif 2 DZ gives 30 · 100 = 3000
        // and Tarif 2 Abw. gives 3 · 80 = 240.
        Assert.Equal([("Tarif 2 DZ", 30m, 100m, "Tage", 3000m), ("Tarif 2 Abw.", 3m, 80m, "Tage", 240m), ("Tarif 1", 45m, 66.41m, "Tage", 2988.46m)],
            model.Zeilen.Select(z => (z.Bezeichnung, z.Menge, z.Tarif, z.Einheit, z.Summe)));
        // The amount due is gross minus own contributions and advance: 6672.00 − 500 − 50 =
        // 6122.00. Both deductions are held as negative numbers.
        Assert.Equal((6228.46m, 443.54m, 10m, 6672.00m, -500m, -50m, 6122.00m),
            (model.Netto, model.UstBetrag, model.UstSatz, model.Brutto, model.Eigenerlaege, model.Akonto!.Value, model.ZuZahlen));

        using var pdf = new MemoryStream();
        // A second creator renders the PDF, and its text is checked in German number format.
        await Creator().GenerateDeckblattPdf(588, "td45", pdf);
        var text = Pdf.Text(pdf.ToArray());
        // Pdf.Text joins words with single spaces, so each expected part uses single spaces
        // between words.
        foreach (var part in new[]
        {
            "Amt der Landesregierung", "Name: Huber Anna", "Ihre UID-Nr.: ATU12345678", "Unsere UID-Nr.: ATU…..",
            "Rechnungsnummer: R-2026-0588", "Abrechnungszeitraum: 01.11.2026 - 30.11.2026", "Tarif 1 45 66,41 Tage EUR 2.988,46",
            "Gesamtbetrag Netto 6.228,46", "zuzügl. 10% USt. 443,54", "Rechnungsbetrag Brutto 6.672,00",
            "abzgl. Eigenerläge - 500,00", "abzgl. Akonto/Taschengeld - 50,00", "Zu zahlender Betrag 6.122,00",
        })
            Assert.Contains(part, text);
    }
}
