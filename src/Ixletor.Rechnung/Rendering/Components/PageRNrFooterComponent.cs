/*
 * Builds a right-aligned footer line with the invoice number and a "Seite X von Y" counter, whose
 * numbers QuestPDF fills in for each page while rendering.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

/// <summary>
/// Right-aligned page footer: "RNr.: &lt;n&gt;   Seite X von Y".
/// </summary>
public class PageRNrFooterComponent
{
    public static IContainer Compose(IContainer container, string invoiceNumber)
    {
        container.PaddingTop(10f).Column(col =>
        {
            col.Item().Row(row =>
            {
                row.Spacing(10f);
                // This empty relative item takes up all the free width, pushing both auto-sized
                // items to the right edge, 10 points apart.
                row.RelativeItem();
                row.AutoItem().Text($"RNr.: {invoiceNumber}");
                row.AutoItem().AlignRight().Text(text =>
                {
                    text.Span("Seite ");
                    text.CurrentPageNumber();
                    text.Span(" von ");
                    text.TotalPages();
                });
            });
        });

        // Returns the container it was given, not the padded child it composed into.
        return container;
    }
}
