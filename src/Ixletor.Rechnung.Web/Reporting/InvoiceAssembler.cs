/*
 * Turns the raw invoice rows of one batch into report models, one per invoice. For each invoice it
 * selects that invoice's line items and adjusts them by invoice type through EffectivePosten. It
 * resolves the address and cost-bearer data from the person on the first line item. It then splits
 * the items into per-senior groups, using the senior assignments, and a general table for items
 * with no senior line id. Totals, VAT lines and the credit-note flag are computed over all
 * adjusted items of the invoice.
 */
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Web.Reporting;

public sealed partial class InvoiceAssembler
{
    public IReadOnlyList<InvoiceReportModel> Build(RechnungRohdaten rawData, InvoiceType invoiceType)
    {
        // Invoices are ordered by number with ordinal comparison, so "R10" sorts before "R9"; the
        // result has one entry per invoice row, in that order.
        var rechnungen = rawData.Rechnungen
            .OrderBy(r => r.RNummer, StringComparer.Ordinal)
            .ToList();

        return rechnungen.Select(rechnung => BuildOne(rechnung, rawData, invoiceType)).ToList();
    }

    private static InvoiceReportModel BuildOne(
        Data.DbModels.Rechnung rechnung,
        RechnungRohdaten rawData,
        InvoiceType invoiceType)
    {
        // Items are matched by RechnungID only; effectivePosten keeps the same order and count, so
        // the raw and adjusted lists line up item by item.
        var postenDieserRechnung = rawData.Rechnungsposten
            .Where(p => p.RechnungID == rechnung.RechnungID)
            .ToList();

        var effectivePosten = postenDieserRechnung
            .Select(p => EffectivePosten(p, invoiceType))
            .ToList();

        // Address and cost-bearer data come from the BPersonID of the first item in raw-data
        // order, and items pointing at other persons are not consulted; an invoice with no items
        // gets no address and an info box without account fields.
        var firstBPersonId = postenDieserRechnung.Count == 0
            ? (long?)null
            : postenDieserRechnung[0].BPersonID;

        var bezugsperson = firstBPersonId is { } bpId
            ? rawData.Bezugspersonen.FirstOrDefault(b => b.BPersonID == bpId)
            : null;
        // If the person id has no matching Bezugsperson row, the address stays null as well.
        var adresse = bezugsperson is null
            ? null
            : new AddressReportModel(
                bezugsperson.Anrede,
                bezugsperson.Titel,
                bezugsperson.Vorname,
                bezugsperson.Nachname,
                bezugsperson.Feld1,
                bezugsperson.Anschrift,
                bezugsperson.Postleitzahl,
                bezugsperson.Ort,
                bezugsperson.Land,
                bezugsperson.LandBezeichnung);

        var kostentraegerInfo = firstBPersonId is { } bpId2
            ? rawData.KostentraegerInfos.FirstOrDefault(k => k.BPersonID == bpId2)
            : null;

        var pfleger = rechnung.PflegerID is { } pflegerId
            ? rawData.Pfleger.FirstOrDefault(p => p.PflegerID == pflegerId)
            : null;
        // Joined as last name then first name and trimmed, so an empty first name leaves no
        // trailing space; if both are empty, the empty string becomes null below.
        var pflegerName = pfleger is null
            ? null
            : $"{pfleger.Nachname} {pfleger.Vorname}".Trim();

        // Each optional field turns empty strings into null so the report can leave it out.
        var infoBox = new InfoBoxReportModel(
            Date: rechnung.Datum,
            InvoiceNumber: rechnung.RNummer,
            AccountNumber: NullIfEmpty(kostentraegerInfo?.KTNummer),
            DebtorNumber: NullIfEmpty(kostentraegerInfo?.KontoID),
            VatId: NullIfEmpty(kostentraegerInfo?.UID),
            BankAccountNumber: NullIfEmpty(kostentraegerInfo?.KontoNr),
            ProcessedBy: NullIfEmpty(pflegerName));

        var seniorGroups = BuildSeniorGroups(rechnung, rawData, postenDieserRechnung, effectivePosten, invoiceType);

        // General items are those with no senior line id; the raw list decides whether the table
        // exists and whether it shows a VAT column, while the adjusted list supplies the rows.
        var generellPosten = postenDieserRechnung
            .Where(p => p.SenRechnungsPostenID is null)
            .ToList();

        // Sorted by description, descending and ordinal, so "Zimmer" comes before "Apotheke".
        var generellLineItems = effectivePosten
            .Where(p => p.SenRechnungsPostenID is null)
            .OrderByDescending(p => p.Bezeichnung, StringComparer.Ordinal)
            .Select(ToLineItem)
            .ToList();

        // Null rather than an empty table when the invoice has no general items; this table never
        // carries a subtotal.
        var generellLineItemsTable = generellPosten.Count == 0
            ? null
            : new LineItemTable(
                generellLineItems,
                ShowVatColumn: generellPosten.Any(p => p.MwSt > 0),
                Subtotal: null);

        // Totals cover every adjusted item, including senior-linked items whose line id matches no
        // assignment and so appear in no table.
        var totalNetAmount = InvoiceAmountCalculator.SumNetAmounts(effectivePosten);
        var vatLines = BuildVatLines(effectivePosten);
        // Total VAT is the sum of the grouped VAT lines, not of the per-line VAT amounts.
        var totalVatAmount = vatLines.Sum(v => v.Amount);
        var pocketMoneySumme = InvoiceAmountCalculator.SumPocketMoney(effectivePosten);
        var eigenerlagSumme = InvoiceAmountCalculator.SumEigenerlag(effectivePosten);
        var markierungsSumme = InvoiceAmountCalculator.SumMarked(effectivePosten);

        // A negative gross total marks a credit note, e.g. net -100.00 plus VAT -20.00 gives
        // -120.00; a total of exactly zero does not.
        return new InvoiceReportModel(
            InvoiceId: rechnung.RechnungID,
            InvoiceNumber: rechnung.RNummer,
            Date: rechnung.Datum,
            Text: rechnung.RechnungsText,
            IsCreditNote: totalNetAmount + totalVatAmount < 0m,
            Address: adresse,
            InfoBox: infoBox,
            SeniorGroups: seniorGroups,
            GeneralItems: generellLineItemsTable,
            TotalNetAmount: totalNetAmount,
            TotalAmount: totalNetAmount + totalVatAmount,
            MarkedTotalAmount: markierungsSumme,
            TotalPocketMoneyAmount: pocketMoneySumme,
            EigenerlagTotalAmount: eigenerlagSumme,
            VatLines: vatLines);
    }

    private static string? NormalizeIban(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var compact = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return IbanShape().IsMatch(compact) ? compact : null;
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$")]
    private static partial System.Text.RegularExpressions.Regex IbanShape();

    private static IReadOnlyList<SeniorGroupReportModel> BuildSeniorGroups(
        Data.DbModels.Rechnung rechnung,
        RechnungRohdaten rawData,
        IReadOnlyList<Rechnungsposten> postenDieserRechnung,
        IReadOnlyList<Rechnungsposten> effectivePosten,
        InvoiceType invoiceType)
    {
        // Assignment rows link a senior to a senior line id on this invoice; a senior can have
        // several rows, one per linked item.
        var zuordnungenDieserRechnung = rawData.SeniorZuordnungen
            .Where(z => z.RechnungID == rechnung.RechnungID)
            .ToList();

        // Keeps one entry per senior, taking name and number fields from its first assignment row,
        // sorted by last name ordinally and then by first name with the default comparer.
        var seniors = zuordnungenDieserRechnung
            .GroupBy(z => z.SeniorID)
            .Select(g => g.First())
            .OrderBy(z => z.Nachname, StringComparer.Ordinal)
            .ThenBy(x => x.Vorname)
            .ToList();

        // Per-senior subtotals are filled in only when there are at least two seniors; a single
        // senior's table has a null subtotal.
        var hasMultipleSeniors = seniors.Count > 1;

        return seniors.Select(senior =>
        {
            // Collects every senior line id assigned to this senior; an item linked to two seniors
            // appears in both groups.
            var lineItemIds = zuordnungenDieserRechnung
                .Where(z => z.SeniorID == senior.SeniorID)
                .Select(z => z.SenRechnungsPostenID)
                .ToHashSet();

            // Sorted by the Sortierung string (ordinal), then by description descending.
            var effektiveRechnungsposten = effectivePosten
                .Where(p => p.SenRechnungsPostenID.HasValue && lineItemIds.Contains(p.SenRechnungsPostenID.Value))
                .OrderBy(p => p.Sortierung, StringComparer.Ordinal)
                .ThenByDescending(p => p.Bezeichnung, StringComparer.Ordinal)
                .ToList();

            // Resident invoices show each line's amount through LineAmount, all other types
            // through NetAmount; VAT, unit price and marking are the same in both projections.
            var projectLineItem = invoiceType == InvoiceType.Bewohner
                ? (Func<Rechnungsposten, LineItem>)ToLineItemBrutto
                : ToLineItem;

            // The VAT column is decided from the unadjusted items, while the rows and the subtotal
            // use the adjusted ones; the subtotal is a net sum even when the rows show LineAmount.
            var lineItemTable = new LineItemTable(
                effektiveRechnungsposten.Select(projectLineItem).ToList(),
                postenDieserRechnung.Where(p => p.SenRechnungsPostenID.HasValue && lineItemIds.Contains(p.SenRechnungsPostenID.Value)).Any(p => p.MwSt > 0),
                hasMultipleSeniors ? InvoiceAmountCalculator.SumNetAmounts(effektiveRechnungsposten) : null);

            return new SeniorGroupReportModel
            (
                SeniorId: senior.SeniorID,
                LastName: senior.Nachname,
                FirstName: senior.Vorname,
                SeniorNumber: senior.SeniorenNummer,
                SeniorNumber1: senior.SeniorenNummer1,
                VNummer1: senior.VNummer1,
                LineItems: lineItemTable
            );
        }).ToList();
    }

    /// <summary>
    /// One VAT line per group returned by the calculator, carrying that group's rate and amount.
    /// </summary>
    private static IReadOnlyList<VatLine> BuildVatLines(IReadOnlyList<Rechnungsposten> effectivePosten)
    {
        return InvoiceAmountCalculator.VatAmountsByNetRateGroup(effectivePosten)
            .Select(g => new VatLine(g.VatRate, g.Amount))
            .ToList();
    }

    /// <summary>
    /// Net projection: Amount is the rounded NetAmount of the item, and UnitPrice is the item's
    /// NettoBetrag.
    /// </summary>
    private static LineItem ToLineItem(Rechnungsposten effective)
    {
        return new LineItem(
            Description: effective.Bezeichnung,
            SecondaryDescription: NullIfEmpty(effective.Bezeichnung2),
            Quantity: effective.Anz,
            UnitPrice: effective.NettoBetrag,
            VatRate: effective.MwSt,
            Amount: InvoiceAmountCalculator.RoundAmount(InvoiceAmountCalculator.NetAmount(effective)),
            VatAmount: InvoiceAmountCalculator.LineVatAmount(effective),
            IsMarked: LineItemMarking.IsMarkedStr(effective.Bezeichnung)
        );
    }

    /// <summary>
    /// Differs from ToLineItem only in Amount, which rounds LineAmount instead of NetAmount.
    /// </summary>
    private static LineItem ToLineItemBrutto(Rechnungsposten effective)
    {
        return new LineItem(
            Description: effective.Bezeichnung,
            SecondaryDescription: NullIfEmpty(effective.Bezeichnung2),
            Quantity: effective.Anz,
            UnitPrice: effective.NettoBetrag,
            VatRate: effective.MwSt,
            Amount: InvoiceAmountCalculator.RoundAmount(InvoiceAmountCalculator.LineAmount(effective)),
            VatAmount: InvoiceAmountCalculator.LineVatAmount(effective),
            IsMarked: LineItemMarking.IsMarkedStr(effective.Bezeichnung)
        );
    }

    /// <summary>
    /// Only self-payer items with a VAT rate of exactly zero that are neither Eigenerlag nor
    /// Taschengeld are replaced by the result of BackOutFlatRateCompensation; every other item, and
    /// every item on other invoice types, is returned unchanged.
    /// </summary>
    public static Rechnungsposten EffectivePosten(Rechnungsposten p, InvoiceType invoiceType)
    {
        return invoiceType == InvoiceType.Selbstzahler &&
               p.MwSt == 0m &&
               !LineItemMarking.IsEigenerlagStr(p.Bezeichnung) &&
               !LineItemMarking.IsTaschengeldStr(p.Bezeichnung)
            ? InvoiceAmountCalculator.BackOutFlatRateCompensation(p)
            : p;
    }

    /// <summary>
    /// Only null and "" become null; whitespace-only strings pass through.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
