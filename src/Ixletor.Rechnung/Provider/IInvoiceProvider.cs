using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering;

namespace Ixletor.Rechnung.Provider;

/// <summary>
/// Supplies the tenant's invoice type and layouts for a template.
/// </summary>
public interface IInvoiceProvider
{
    InvoiceType GetInvoiceType(Guid tenantId, string template);

    InvoiceDoc? GetInvoiceClass(Guid tenantId, string template, InvoiceReportModel invoiceData);

    BhDeckblattDocument GetDeckblattDocument(Guid tenantId, BhDeckblattReportModel model);
}
