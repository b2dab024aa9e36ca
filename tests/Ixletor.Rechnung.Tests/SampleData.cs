/*
 * Builds raw invoice data in memory, shaped like the repository's result, for the assembler and
 * layout tests. Posten and Senior fill the fixed fields. Rohdaten adds one addressee and one cost
 * bearer record with id 100, and one carer with id 1. Invoice and CreditNote return new instances
 * on each call, so tests can vary them with "with".
 */
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Tests;

using Rechnung = Ixletor.Rechnung.Web.Data.DbModels.Rechnung;

/// <summary>Raw invoice data as the repository hands it over.</summary>
internal static class SampleData
{
    /// <summary>
    /// Every posting points to addressee 100, dates from November 2026, and gets a two-digit code
    /// from its id, e.g. id 5 gives "05". A null senPostenId makes the posting a general item.
    /// </summary>
    public static Rechnungsposten Posten(int id, int rechnungId, int? senPostenId, string bezeichnung, decimal anz, decimal netto, decimal mwst, string? bezeichnung2 = null)
        => new(id, senPostenId, rechnungId, 100, bezeichnung, bezeichnung2, anz, netto, mwst, $"{id:00}", 11, 2026);

    /// <summary>
    /// A senior needs one entry per posting, linking the senior to that posting and invoice. The
    /// fixed number "1234010140" with birth date 1 January 1940 is printed as "1234-01.01.40".
    /// </summary>
    public static SeniorZuordnung Senior(int seniorId, string nachname, string vorname, int senPostenId, int rechnungId)
        => new(seniorId, vorname, nachname, $"{seniorId}", $"S-{seniorId}", "1234010140", new DateTime(1940, 1, 1), senPostenId, rechnungId);

    public static RechnungRohdaten Rohdaten(IEnumerable<Rechnung> rechnungen, IEnumerable<Rechnungsposten> posten, IEnumerable<SeniorZuordnung> senioren)
        => new(rechnungen.ToList(),
            [new Bezugsperson(100, "An das", null, "Amt der Landesregierung", null, "Abteilung Soziales", "Hofgasse 12", "8010", "Graz", "AT", null)],
            [new KostentraegerInfo(100, "KT-100", "BKAUATWW", "AT611904300234573201", "D-100", "ATU12345678")],
            posten.ToList(),
            [new Pfleger(1, "Anna", "Huber")],
            senioren.ToList());

    /// <summary>
    /// Invoice R-1: two seniors (10 % and 4 % lines, own contribution, pocket money) and a general
    /// item at 20 %. Net 5162.50, VAT 300 + 108 + 2.50, total 5573.00.
    /// </summary>
    public static RechnungRohdaten Invoice()
        => Rohdaten(
            [new Rechnung(1, "R-1", new DateTime(2026, 11, 30), 1, "Zahlbar binnen 14 Tagen.")],
            [
                Posten(1, 1, 1, "Tarif 2 DZ", 30, 100m, 10, "01.11.2026 - 30.11.2026"),
                Posten(2, 1, 2, "Eigenmittel", 1, -500m, 0),
                Posten(3, 1, 3, "Taschengeld", 1, -50m, 0),
                Posten(4, 1, 4, "Tarif 1", 30, 90m, 4, "01.11.2026 - 30.11.2026"),
                Posten(5, 1, null, "Telefonkosten", 1, 12.50m, 20),
            ],
            [Senior(10, "Berger", "Karl", 1, 1), Senior(10, "Berger", "Karl", 2, 1), Senior(10, "Berger", "Karl", 3, 1), Senior(11, "Auer", "Maria", 4, 1)]);

    /// <summary>Credit note R-2: gross -220.00.</summary>
    public static RechnungRohdaten CreditNote()
        => Rohdaten(
            [new Rechnung(2, "R-2", new DateTime(2026, 12, 1), 1, null)],
            [Posten(1, 2, 1, "Tarif 2 DZ", -2, 100m, 10, "01.10.2026 - 31.10.2026")],
            [Senior(10, "Berger", "Karl", 1, 2)]);
}
