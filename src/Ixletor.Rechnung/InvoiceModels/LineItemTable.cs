namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>Tabelle mit Positionen, Spaltenkonfiguration und Zwischensumme.</summary>
public sealed record LineItemTable(
    IReadOnlyList<LineItem> Items,
    bool                    ShowVatColumn,
    decimal?                Subtotal);
