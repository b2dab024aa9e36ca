/*
 * Builds a BhDeckblattReportModel from one invoice's raw data and a parsed CSV. Line items are
 * split into Eigenerlag, Taschengeld and all others. Among the others, 0% lines are first
 * converted by InvoiceAmountCalculator to the 4% flat rate, then grouped by description into
 * summary lines. VAT is computed per rate group over those converted items, while Eigenerlag and
 * Taschengeld add only their rounded net. The recipient comes from the Bezugsperson of the first
 * line item, or a fixed placeholder address when there is none.
 */
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Web.Reporting;

public static class BhDeckblattAssembler
{
    public static BhDeckblattReportModel Build(RechnungRohdaten rohdaten, BhCsvModel csv)
    {
        // First throws when Rechnungen is empty, so at least one invoice is required. Only the
        // first invoice supplies the number, date and text.
        var rechnung = rohdaten.Rechnungen.First();

        var eigenerlag = rohdaten.Rechnungsposten.Where(x => LineItemMarking.IsEigenerlagStr(x.Bezeichnung)).ToList();
        var taschengeld = rohdaten.Rechnungsposten.Where(x => LineItemMarking.IsTaschengeldStr(x.Bezeichnung)).ToList();
        var marked = rohdaten.Rechnungsposten.Where(x => !LineItemMarking.IsEigenerlagStr(x.Bezeichnung) && !LineItemMarking.IsTaschengeldStr(x.Bezeichnung)).ToList();
        // A 0% line is replaced by a copy whose net is divided by 1.04 and whose rate is 4, so its
        // gross stays the same. For example, a net of 104 becomes 100 with 4 VAT, and the line
        // then counts in the 4% VAT group.
        var backedOutMarked = marked.Select(r => r.MwSt == 0 ? InvoiceAmountCalculator.BackOutFlatRateCompensation(r) : r).ToList();

        var lines = backedOutMarked
            .GroupBy(r => r.Bezeichnung)
            .Select(g =>
            {
                var totalQty = g.Sum(r => r.Anz);
                var totalNet = InvoiceAmountCalculator.SumNetAmounts(g);
                // The unit price is derived from the summed, already rounded line nets. For
                // example, 100.00 over 3 units gives 33.33. A zero total quantity yields 0 instead
                // of dividing by zero.
                var unitNet = totalQty == 0m ? 0m : InvoiceAmountCalculator.RoundAmount(totalNet / totalQty);
                return new BhDeckblattLine(g.Key, totalQty, unitNet, GetUnitFromDescription(g.Key), totalNet);
            })
            .ToList();

        // An empty CSV row list gives 0, as Abrechnungszeitraum tolerates zero rows too.
        var highestVatP = csv.DataRows.Select(x => x.Vorsteuersatz).DefaultIfEmpty().Max();
        // Each line's Summe is the rounded per-item net of its group, so this total matches the
        // per-line rounding used in the VAT groups.
        var vstRounded = lines.Sum(z => z.Summe);
        // Only positive rates are grouped. Because of the earlier conversion, former 0% lines
        // contribute at 4%.
        var vatAmt = InvoiceAmountCalculator.VatAmountsByNetRateGroup(backedOutMarked).Sum(v => v.Amount);
        var taxedMarked = vstRounded + vatAmt;
        var taxedEigenerlag = InvoiceAmountCalculator.SumNetAmounts(eigenerlag);
        var taxedTaschengeld = InvoiceAmountCalculator.SumNetAmounts(taschengeld);

        // The recipient is looked up by the BPersonID of the first line item. With no items, or no
        // matching Bezugsperson, recipient stays null and the placeholder from RecipientAddress is
        // used.
        var bpId = rohdaten.Rechnungsposten.Count > 0 ? (long?)rohdaten.Rechnungsposten[0].BPersonID : null;
        var bp = bpId.HasValue ? rohdaten.Bezugspersonen.FirstOrDefault(b => b.BPersonID == bpId.Value) : null;
        var recipient = bp == null ? null : new AddressReportModel(bp.Anrede, bp.Titel, bp.Vorname, bp.Nachname, bp.Feld1, bp.Anschrift, bp.Postleitzahl, bp.Ort, bp.Land, bp.LandBezeichnung);

        // The final total adds the taxed marked amount to the untaxed Eigenerlag and Taschengeld
        // nets. A missing Kostentraeger UID or invoice text becomes an empty string.
        return new BhDeckblattReportModel(
            rechnung.RNummer,
            rechnung.Datum,
            recipient ?? RecipientAddress(),
            rohdaten.KostentraegerInfos.FirstOrDefault()?.UID ?? string.Empty,
            Abrechnungszeitraum(csv.DataRows),
            csv.KontaktName,
            csv.KontaktTelefon,
            csv.KontaktMail,
            lines,
            vstRounded,
            vatAmt,
            highestVatP,
            taxedMarked,
            taxedEigenerlag,
            taxedTaschengeld,
            taxedMarked + taxedEigenerlag + taxedTaschengeld,
            rechnung.RechnungsText ?? string.Empty);
    }

    /// <summary>
    /// This fixed placeholder address is used only when no Bezugsperson matches.
    /// </summary>
    private static AddressReportModel RecipientAddress()
    {
        return new AddressReportModel(
            Salutation: null,
            Title: null,
            FirstName: null,
            LastName: "Beispiel Kostentraegerstelle",
            ExtraLine: "",
            Street: "Adresse",
            PostalCode: null,
            City: "PLZ, Ort",
            Country: null,
            CountryName: null);
    }

    /// <summary>
    /// The period runs from the earliest VonMonat to the latest BisMonat across all rows. Zero rows
    /// give null, and equal bounds give a single formatted value.
    /// </summary>
    private static string? Abrechnungszeitraum(List<BhCsvModel.BhCsvRow> rows)
    {
        if (rows.Count == 0) return null;
        var von = rows.Min(r => r.VonMonat);
        var bis = rows.Max(r => r.BisMonat);
        return von == bis
            ? GermanDateFormat.ShortFormat(von)
            : $"{GermanDateFormat.ShortFormat(von)} - {GermanDateFormat.ShortFormat(bis)}";
    }

    /// <summary>
    /// Descriptions starting with "Tarif" get the unit "Tage". All others get an empty unit.
    /// </summary>
    private static string  GetUnitFromDescription(string descriptions)
    {
        if (descriptions.StartsWith("Tarif")) return "Tage";

        return string.Empty;
    }
}
