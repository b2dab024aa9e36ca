namespace Ixletor.Rechnung.InvoiceModels;

/// <summary>Positionen eines Klienten mit den Angaben für den Tabellenkopf.</summary>
public sealed record SeniorGroupReportModel(
    int           SeniorId,
    string?       LastName,
    string?       FirstName,
    string?       SeniorNumber,
    string?       SeniorNumber1,
    string?       VNummer1,
    LineItemTable LineItems);
