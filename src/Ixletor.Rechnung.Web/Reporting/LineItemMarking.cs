/*
 * Sorts line items by their description text into Eigenerlag, Taschengeld and marked items, and
 * sums each class over all line items of a built invoice report.
 */
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Web.Reporting;

public static class LineItemMarking
{
    public static bool IsEigenerlag(LineItem item) => IsEigenerlagStr(item.Description);

    /// <summary>
    /// Matches either word anywhere in the text, ignoring case, so "Rückzahlung Eigenmittel"
    /// counts.
    /// </summary>
    public static bool IsEigenerlagStr(string description)
        => description.Contains("Eigenerlag", StringComparison.OrdinalIgnoreCase) ||
           description.Contains("Eigenmittel", StringComparison.OrdinalIgnoreCase);

    public static bool IsTaschengeld(LineItem item) => IsTaschengeldStr(item.Description);

    /// <summary>
    /// Only a leading match counts: "Taschengeld März" does, "Rückgabe Taschengeld" does not.
    /// </summary>
    public static bool IsTaschengeldStr(string description)
        => description.StartsWith("Taschengeld", StringComparison.OrdinalIgnoreCase);

    public static bool IsMarked(LineItem item) => IsMarkedStr(item.Description);

    /// <summary>
    /// Marked means neither of the two classes, so each description is either marked or in at least
    /// one class.
    /// </summary>
    public static bool IsMarkedStr(string item) => !IsEigenerlagStr(item) && !IsTaschengeldStr(item);

    private static IEnumerable<LineItem> AllItems(InvoiceReportModel invoice) => invoice.AllLineItems;

    /// <summary>
    /// Sums the displayed Amount, which for resident senior groups is LineAmount rather than the
    /// net amount.
    /// </summary>
    public static decimal EigenerlagTotal(InvoiceReportModel invoice)
        => AllItems(invoice).Where(IsEigenerlag).Sum(i => i.Amount);

    public static decimal TaschengeldTotal(InvoiceReportModel invoice)
        => AllItems(invoice).Where(IsTaschengeld).Sum(i => i.Amount);

    /// <summary>
    /// Unlike the other two totals, this one goes through the calculator's net sum of the items
    /// instead of adding their Amount values.
    /// </summary>
    public static decimal MarkedTotal(InvoiceReportModel invoice)
        => InvoiceAmountCalculator.SumNetAmounts(AllItems(invoice).Where(IsMarked));
}
