/*
 * Lays out the BH export's cover sheet as a QuestPDF document on an A4 page with 10 pt black
 * Arial. Metadata and PDF settings come from InvoiceDoc's shared helpers, and the page content is
 * drawn entirely by BhDeckblattContentComponent from the model and the UID number.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Components;

namespace Ixletor.Rechnung.Rendering;

/// <summary>
/// Cover sheet of the BH export. uidNumber is our own UID; a blank one prints the placeholder.
/// </summary>
public class BhDeckblattDocument(BhDeckblattReportModel model, string uidNumber) : IDocument
{
	/// <summary>
	/// The title carries the invoice number, e.g. "Deckblatt R-17" for RechnungsNummer "R-17".
	/// </summary>
	public DocumentMetadata GetMetadata() => InvoiceDoc.MetadataFor($"Deckblatt {model.RechnungsNummer}");

	public DocumentSettings GetSettings() => InvoiceDoc.PdfSettings();

	public void Compose(IDocumentContainer container)
	{
		container.Page(page =>
		{
			page.Size(PageSizes.A4);
			page.DefaultTextStyle(x => x.FontColor(Colors.Black).FontSize(10).FontFamily("Arial"));
			page.MarginTop(1, Unit.Centimetre);
			page.MarginBottom(1, Unit.Centimetre);
			page.MarginLeft(2.4f, Unit.Centimetre);
			page.MarginRight(1.8f, Unit.Centimetre);
			page.Content().Element(c => BhDeckblattContentComponent.Compose(c, model, uidNumber));
		});
	}
}
