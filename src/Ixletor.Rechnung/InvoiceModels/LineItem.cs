namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>Einzelne Rechnungsposition mit allen berechneten Feldern.</summary>
public sealed record LineItem(
    string  Description,
    string  SecondaryDescription,
    decimal Quantity,
    decimal UnitPrice,
    decimal VatRate,
    decimal Amount,
    decimal VatAmount,
    bool    IsMarked);
