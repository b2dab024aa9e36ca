/*
 * Chooses the invoice type and document class from the template name alone. The tenant id is never
 * read. Only "tdRechnungBH" picks the BH variants, and any other template falls back to Taxi and
 * DefaultInvoice.
 */
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Provider;
using Ixletor.Rechnung.Rendering;

namespace Ixletor.Rechnung.Klient;

public class InvoiceProvider : IInvoiceProvider
{
  public InvoiceType GetInvoiceType(Guid tenantId, string template)
  {
    return template switch
    {
      "tdRechnungBH" => InvoiceType.BHGrpPsy,
      _ => InvoiceType.Taxi,
    };
  }

  public InvoiceDoc? GetInvoiceClass(Guid tenantId, string template, InvoiceReportModel invoiceData)
  {
    // Never returns null, despite the nullable return type. Each call creates a new document over
    // the given data.
    return template switch
    {
      "tdRechnungBH" => new BhDefaultInvoice(invoiceData),
      _ => new DefaultInvoice(invoiceData),
    };
  }

  public BhDeckblattDocument GetDeckblattDocument(Guid tenantId, BhDeckblattReportModel model)
  {
    return new BhDeckblattDocument(model, string.Empty);
  }
}
