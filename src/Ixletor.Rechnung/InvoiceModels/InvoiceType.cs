/*
 * Kinds of invoice that IInvoiceProvider reports for a tenant's template.
 */
namespace Ixletor.Rechnung.InvoiceModels;

public enum InvoiceType
{
    Rechnung,
    Nachrechnung,
    Taxi,
    BHGrpPsy,
    PflegeBeihilfe,
    Selbstzahler,
    Bewohner,
}
