namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>Empfänger für den Zahlschein (Name + Bankdaten).</summary>
public sealed record PaymentRecipientReportModel(
    string Name,
    string Iban,
    string Bic);
