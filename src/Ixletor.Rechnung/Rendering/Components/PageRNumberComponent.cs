/*
 * Composes a footer row that pushes the invoice number and a "Seite X von Y" page counter to the
 * right edge; QuestPDF supplies the current page and page total for each page at render time.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

/// <summary>
/// Right-aligned page footer that emits "Seite X von Y" together with the
/// invoice number.
/// </summary>
public static class PageRNumberComponent
{
    public static IContainer Compose(IContainer container, string invoiceNumber)
    {
        container.PaddingTop(10f).Column(col =>
        {
            col.Item().Row(row =>
            {
                row.Spacing(10f);
                // The flexible empty item absorbs the leftover width, so the two auto-sized texts
                // sit flush right, 10 points apart.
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

        // The caller gets back the original container rather than the padded one.
        return container;
    }
}
