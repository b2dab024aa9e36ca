/*
 * Immutable positional record holding invoice info-box values: a date plus six strings, compared
 * by value.
 */
using System;

namespace Ixletor.Rechnung.InvoiceModels
{
    public sealed record InfoBoxReportModel(
        DateTime Date, 
        string InvoiceNumber,
        string AccountNumber,
        string DebtorNumber,
        string VatId,
        string BankAccountNumber,
        string ProcessedBy);
}
