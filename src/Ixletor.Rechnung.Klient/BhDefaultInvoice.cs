/*
 * Builds the invoice document variant derived from BhInvoiceBase. It sets fixed payment-recipient
 * values, adds nothing to the header, and hands the footer to PageRNrFooterComponent together with
 * this invoice's number.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering;
using Ixletor.Rechnung.Rendering.Components;

namespace Ixletor.Rechnung.Klient;

public class BhDefaultInvoice(InvoiceReportModel invoice) : BhInvoiceBase(invoice)
{
  protected override PaymentRecipientReportModel RecipientReportModel { get; init; } = new("Test 123", "AT1234", "BIC123");

  protected override IContainer ComposeHeader(IContainer container)
  {
    // The container is handed back unchanged, so no header content is added here.
    return container;
  }

  protected override IContainer ComposeFooter(IContainer container)
  {
    return PageRNrFooterComponent.Compose(container, Invoice.InvoiceNumber);
  }
}
