/*
 * Builds the text of an EPC payment QR code for a SEPA credit transfer. TryBuild checks the
 * recipient and amount and joins the fields line by line. Build calls it and turns a failure into
 * an exception.
 */
using System.Globalization;
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Reporting;

/// <summary>
/// EPC payment QR payload of a SEPA credit transfer; the invoice number is the remittance text.
/// </summary>
public static class EpcQrPayload
{
    public static bool TryBuild(PaymentRecipientReportModel recipient, decimal amount, string invoiceNumber, out string payload)
    {
        payload = string.Empty;
        // A null recipient, a blank name or IBAN, or an amount outside 0.01 to 999999999.99 (the
        // range the EPC format allows) fails with an empty payload.
        if (recipient is null || string.IsNullOrWhiteSpace(recipient.Name) || string.IsNullOrWhiteSpace(recipient.Iban)
            || amount < 0.01m || amount > 999999999.99m)
            return false;

        // Fields in their fixed order: service tag BCD, version 002, character set 1,
        // identification SCT, the BIC (may be empty), the name, the IBAN, then the amount with two
        // decimals and an invariant point (12.5 gives "EUR12.50"), an empty purpose, an empty
        // structured reference, and the invoice number as free text.
        payload = string.Join("\n",
            "BCD", "002", "1", "SCT",
            recipient.Bic ?? string.Empty,
            recipient.Name,
            recipient.Iban,
            "EUR" + amount.ToString("0.00", CultureInfo.InvariantCulture),
            string.Empty,
            string.Empty,
            invoiceNumber ?? string.Empty);
        return true;
    }

    public static string Build(PaymentRecipientReportModel recipient, decimal amount, string invoiceNumber)
        => TryBuild(recipient, amount, invoiceNumber, out var payload)
            ? payload
            : throw new ArgumentException("Kein EPC-QR-Code ohne Empfänger, IBAN oder gültigen Betrag möglich.");
}
