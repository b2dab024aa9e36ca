// ReSharper disable UnusedVariable

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering;

namespace Ixletor.Rechnung.Klient;

public class DefaultInvoice(InvoiceReportModel invoice) : InvoiceDoc(invoice)
{
  /// <summary>
  /// These fixed recipient values are used for every invoice this class renders, whatever the
  /// invoice data holds.
  /// </summary>
  protected override PaymentRecipientReportModel RecipientReportModel { get; init; } = new("Pflegeverein Musterhaus", "AT0000000000", "");

  protected override IContainer ComposeHeader(IContainer container)
  {
    return container;
  }

  /// <summary>
  /// The footer is one right-aligned row, for example "RNr.: 4711   Seite 2 von 5".
  /// </summary>
  protected override IContainer ComposeFooter(IContainer container)
  {
    container.PaddingTop(10)
      .Column(col =>
      {
        col.Item().Row(row =>
        {
          row.Spacing(10);
          // This empty relative item takes all leftover width, which pushes the two auto-sized
          // items to the right edge.
          row.RelativeItem();
          row.AutoItem().Text("RNr.: " + Invoice.InvoiceNumber);
          row.AutoItem().AlignRight().Text(text =>
          {
            text.Span("Seite ");
            // The page numbers are filled in by QuestPDF for each page at render time.
            text.CurrentPageNumber();
            text.Span(" von ");
            text.TotalPages();
          });
        });
      });
    // The footer was composed into the given container, so that same container is returned.
    return container;
  }
}
