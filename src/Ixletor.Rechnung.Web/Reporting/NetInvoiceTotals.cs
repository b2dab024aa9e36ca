/*
 * Derives invoice totals: the net sum of all line items, the invoice's own VAT lines, and the
 * grand total combining both.
 */
using System.Collections.Generic;
using System.Linq;
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Web.Reporting;

/// <summary>
/// Net subtotal and VAT lines come from <see cref="InvoiceReportModel"/>.
/// </summary>
public static class NetInvoiceTotals
{
    public static decimal NetTotal(InvoiceReportModel invoice)
        => InvoiceAmountCalculator.SumNetAmounts(invoice.AllLineItems);

    public static IReadOnlyList<VatLine> VatLines(InvoiceReportModel invoice) => invoice.VatLines;

    /// <summary>
    /// With no VAT lines the sum is zero, so the grand total equals the net total.
    /// </summary>
    public static decimal GrandTotal(InvoiceReportModel invoice)
        => NetTotal(invoice) + VatLines(invoice).Sum(v => v.Amount);
}
