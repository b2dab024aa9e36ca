namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>
/// Vollständige Rechnung mit allen Daten für den Bericht.
/// </summary>
public sealed record InvoiceReportModel(
    long                          InvoiceId,
    string                        InvoiceNumber,
    DateTime                      Date,
    string                        Text,
    bool                          IsCreditNote,
    AddressReportModel            Address,
    InfoBoxReportModel            InfoBox,
    IReadOnlyList<SeniorGroupReportModel> SeniorGroups,
    LineItemTable                 GeneralItems,
    decimal                       TotalNetAmount,
    decimal                       TotalAmount,
    decimal                       MarkedTotalAmount,
    decimal                       TotalPocketMoneyAmount,
    decimal                       EigenerlagTotalAmount,
    IReadOnlyList<VatLine>        VatLines)
{
    /// <summary>Alle Positionen der Gruppen, gefolgt von den allgemeinen Positionen.</summary>
    public IEnumerable<LineItem> AllLineItems =>
        SeniorGroups.SelectMany(g => g.LineItems.Items)
        .Concat(GeneralItems?.Items ?? []);
}
