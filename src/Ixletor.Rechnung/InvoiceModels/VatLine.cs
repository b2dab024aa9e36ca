namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>Steuerbetrag eines MwSt-Satzes.</summary>
public sealed record VatLine(
    decimal Rate,
    decimal Amount);
