/*
 * These are rounding and summation helpers for invoice amounts on Rechnungsposten and LineItem.
 * Rounding goes to two decimals with midpoints away from zero. The sum helpers round each line's
 * net before adding, so totals are sums of rounded line nets. VAT per rate is computed once on
 * each rate group's rounded net rather than per line.
 */
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Web.Data.DbModels;

namespace Ixletor.Rechnung.Web.Reporting;

public static class InvoiceAmountCalculator
{
    /// <summary>
    /// This is the rate that BackOutFlatRateCompensation assigns to former 0% lines, and it is also
    /// the divisor base (1.04).
    /// </summary>
    public const decimal FlatRateCompensationPercent = 4m;

    /// <summary>
    /// Negative values are rounded by magnitude and the sign is restored. For example, -2.345 gives
    /// -2.35, mirroring 2.345 to 2.35.
    /// </summary>
    public static decimal RoundAmount(decimal value) =>
        value < 0m
            ? -decimal.Round(decimal.Abs(value), 2, MidpointRounding.AwayFromZero)
            : decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This is the unrounded gross of a line: quantity times net times (1 + rate/100).
    /// </summary>
    public static decimal LineAmount(Rechnungsposten posten) =>
        posten.Anz * posten.NettoBetrag * (1m + posten.MwSt / 100m);

    public static decimal UnitBrutto(Rechnungsposten posten) =>
        posten.NettoBetrag * (1m + posten.MwSt / 100m);

    /// <summary>
    /// This is the unrounded VAT of a line. Rounding is left to the caller.
    /// </summary>
    public static decimal LineVatAmount(Rechnungsposten posten) =>
        posten.Anz * posten.NettoBetrag * (posten.MwSt / 100m);

    public static decimal LineVatAmount(LineItem item) =>
        item.Quantity * item.UnitPrice * (item.VatRate / 100m);

    /// <summary>
    /// Unlike LineVatAmount, the gross here is rounded to two decimals and starts from item.Amount
    /// rather than quantity times price.
    /// </summary>
    public static decimal GrossAmount(LineItem item) =>
        RoundAmount(item.Amount * (1m + item.VatRate / 100m));

    /// <summary>
    /// Each item's net is rounded before summing. For example, 3 × 0.335 = 1.005 contributes 1.01.
    /// </summary>
    public static decimal SumNetAmounts(IEnumerable<LineItem> items) =>
        items.Sum(i => RoundAmount(i.Quantity * i.UnitPrice));

    // Abzurunden erfolgt hier, pro Zeile.
    public static decimal NetAmount(Rechnungsposten posten) => posten.Anz * posten.NettoBetrag;
    /// <summary>
    /// This applies the same per-line rounding as the LineItem overload, to Rechnungsposten.
    /// </summary>
    public static decimal SumNetAmounts(IEnumerable<Rechnungsposten> posten) =>
        posten.Sum(p => RoundAmount(NetAmount(p)));

    /// <summary>
    /// This returns the rounded net sum of only the Taschengeld lines. SumEigenerlag and SumMarked
    /// below do the same for their markings.
    /// </summary>
    public static decimal SumPocketMoney(IEnumerable<Rechnungsposten> posten) =>
        posten.Where(x => LineItemMarking.IsTaschengeldStr(x.Bezeichnung)).Sum(p => RoundAmount(NetAmount(p)));
    public static decimal SumEigenerlag(IEnumerable<Rechnungsposten> posten) =>
        posten.Where(x => LineItemMarking.IsEigenerlagStr(x.Bezeichnung)).Sum(p => RoundAmount(NetAmount(p)));
    public static decimal SumMarked(IEnumerable<Rechnungsposten> posten) =>
        posten.Where(x => LineItemMarking.IsMarkedStr(x.Bezeichnung)).Sum(p => RoundAmount(NetAmount(p)));

    /// <summary>
    /// MwSt wird NACH der Rundung der Netto-Summe je MwSt-Satz berechnet,
    /// Gruppierung erfolgt auf dem bereits gerundeten Netto je Zeile. Posten mit 0% MwSt
    /// werden nicht beruecksichtigt.
    /// </summary>
    public static IReadOnlyList<(decimal VatRate, decimal Netto, decimal Amount)> VatAmountsByNetRateGroup(IEnumerable<Rechnungsposten> posten) =>
        posten
            .Where(p => p.MwSt > 0)
            .GroupBy(p => p.MwSt)
            .Select(g =>
            {
                // The group net is the sum of rounded line nets. For example, 10.004 and 5.006 at
                // 20% give 10.00 + 5.01 = 15.01.
                var netto = SumNetAmounts(g);
                // The VAT is rounded once per group. Continuing the example, 15.01 × 0.20 = 3.002
                // gives 3.00.
                return (g.Key, netto, RoundAmount(netto * (g.Key / 100m)));
            })
            .ToList();

    /// <summary>
    /// Rueckrechnung des pauschalen 4% Ausgleichs.
    /// Formel: Netto / 1.04 → neuer Netto, MWSt-Satz = 4%.
    /// So bleibt der bekannte Brutto-Betrag gewahrt.
    /// </summary>
    public static Rechnungsposten BackOutFlatRateCompensation(Rechnungsposten posten) =>
        posten with { NettoBetrag = posten.NettoBetrag / (1m + FlatRateCompensationPercent / 100m), MwSt = FlatRateCompensationPercent };
}
