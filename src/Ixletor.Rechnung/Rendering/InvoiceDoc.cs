/*
 * Builds an A4 invoice PDF with QuestPDF from an InvoiceReportModel. Compose hands off to
 * ComposePageVert, which sets the page size, margins and default text style, then fills the
 * background, header, content and footer slots. The content column has the address and info box,
 * an optional date line and the title. It continues with one line-item table per senior group, an
 * optional general-items table, and then the totals, free text with payment QR code and closing
 * lines. Subclasses supply the header, footer and payment recipient, and can override any virtual
 * setting or compose step.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Components;
using Ixletor.Rechnung.Rendering.Formatting;
using Ixletor.Rechnung.Reporting;

namespace Ixletor.Rechnung.Rendering;

/// <summary>
/// Base document for invoice rendering. Concrete layouts must implement the abstract header and
/// footer composers and provide the payment recipient. This class composes the page layout,
/// optional fold marks and the content column (address, info box, title, line items, totals,
/// free text, closing).
/// </summary>
public abstract class InvoiceDoc : IDocument
{
	/// <summary>
	/// Used only by ComposeQrCode, both to check whether a payment payload can be built and to draw
	/// the QR code.
	/// </summary>
	protected abstract PaymentRecipientReportModel RecipientReportModel { get; init; }
	/// <summary>
	/// Set once by the constructor and read by the compose steps and by GetMetadata.
	/// </summary>
	private InvoiceReportModel invoice;
	protected InvoiceReportModel Invoice => invoice;

	protected InvoiceDoc(InvoiceReportModel invoice)
	{
		this.invoice = invoice;
	}

	// ---------- QuestPDF plumbing ----------

	public static DocumentMetadata MetadataFor(string title) => new()
	{
		Language = "de-AT",
		Title = title
	};

	public static DocumentSettings PdfSettings() => new()
	{
		PDFA_Conformance = PDFA_Conformance.PDFA_3A,
	};

	/// <summary>
	/// The PDF title is "Rechnung " followed by the invoice number; for number R-17 this gives
	/// "Rechnung R-17".
	/// </summary>
	public DocumentMetadata GetMetadata() => MetadataFor($"Rechnung {invoice.InvoiceNumber}");

	public DocumentSettings GetSettings() => PdfSettings();


	// ---------- Page layout knobs ----------

	/// <summary>Margin from page top to content block, in centimeters.</summary>
	protected virtual float PageMarginTopCentimeters { get; set; } = 1;

	/// <summary>Margin from page bottom to content block, in centimeters.</summary>
	protected virtual float PageMarginBottomCentimeters { get; set; } = 0.5f;

	/// <summary>Margin from page left to content block, in centimeters.</summary>
	protected virtual float PageMarginLeftCentimeters { get; set; } = 2.4f;

	/// <summary>Margin from page right to content block, in centimeters.</summary>
	protected virtual float PageMarginRightCentimeters { get; set; } = 1.8f;

	/// <summary>
	/// Content padding applies only to the content slot (see ComposePageVert), so it narrows the
	/// body without moving the header or footer.
	/// </summary>
	protected virtual float ContentPaddingLeftCentimeters { get; set; } = 0;

	protected virtual float ContentPaddingRightCentimeters { get; set; } = 0;

	/// <summary>
	/// When true, ComposeBackground draws two short horizontal marks at the left edge of the
	/// background layer.
	/// </summary>
	protected virtual bool ShowFoldMarks { get; set; } = false;

	/// <summary>
	/// Passed only to the address block; the senior table headings always put the last name first.
	/// </summary>
	protected virtual bool LastNameFirst { get; set; } = false;

	/// <summary>
	/// Applied per page through a lambda, so an override of this property takes effect for every
	/// page of the document.
	/// </summary>
	protected virtual Func<TextStyle, TextStyle> DefaultTextStyle { get; } = x => x
		.FontColor(Colors.Black)
		.FontSize(11)
		.FontFamily("Arial");


	protected virtual Func<TextSpanDescriptor, TextSpanDescriptor> InfoBoxLabelStyle { get; } = desc => desc.Italic().FontSize(8);
	protected virtual Func<TextSpanDescriptor, TextSpanDescriptor> TitleStyle { get; } = desc => desc.FontSize(14);

	/// <summary>
	/// The result goes to the senior table as its first info value.
	/// </summary>
	protected virtual Func<SeniorGroupReportModel, string> Info1Selector { get; set; } = (group) => group.VNummer1.FormatVNummer();

	/// <summary>
	/// Whitespace-only or null senior numbers become an empty string, e.g. "  " yields "".
	/// </summary>
	protected virtual Func<SeniorGroupReportModel, string> Info2Selector { get; set; } = (group) => string.IsNullOrWhiteSpace(group.SeniorNumber1) ? "" : group.SeniorNumber1;



	// ---------- Composition ----------

	public void Compose(IDocumentContainer container)
	{

		// Override ComposePageVert to change the whole page arrangement; this method adds nothing
		// else.
		ComposePageVert(container);
	}

	// ---------- Styles ----------

	/// <summary>Style options for the invoice line-item tables.</summary>
	public class TableStyles
	{
		public Func<TextSpanDescriptor, TextSpanDescriptor> NameStyle { get; set; } = desc => desc.Bold().Italic();
		public Func<TextSpanDescriptor, TextSpanDescriptor> InfoStyle { get; set; } = desc => desc.Bold();
		public Func<TextSpanDescriptor, TextSpanDescriptor> LabelStyle { get; set; } = desc => desc.Italic().FontSize(8);
		public Func<IContainer, IContainer> HeaderCellStyle { get; set; } = container => container.BorderBottom(.75f);
		public Func<IContainer, IContainer> CellStyle { get; set; } = desc => desc.PaddingVertical(3);
		public string MwstStr { get; set; } = "Mwst.";
		public string BetragHeader { get; set; } = "Betrag";
		/// <summary>
		/// Formats each line total; replace it to change how amounts appear in the item tables.
		/// </summary>
		public Func<decimal, string> LineTotalFormatFunc { get; set; } = EuroFormat.TrailingAmount;
	}

	/// <summary>Style options for the totals block under the items.</summary>
	public class TotalsStyles
	{
		/// <summary>Style for the top line of the totals block.</summary>
		public Func<IContainer, IContainer> TopLineStyle { get; init; } = desc => desc.BorderTop(.75f);
		/// <summary>Per-rate text block style.</summary>
		public Func<TextBlockDescriptor, TextBlockDescriptor> LineLabelStyle { get; set; } = desc => desc.FontSize(9).AlignRight();
		/// <summary>Grand-total text block style (bold).</summary>
		public Func<TextBlockDescriptor, TextBlockDescriptor> TotalLabelStyle { get; set; } = desc => desc.Bold().AlignRight();

		public Func<IContainer, IContainer> CellStyle { get; set; } = desc => desc.PaddingVertical(3);
		/// <summary>
		/// The closing cell of the totals block gets a top rule and 4 points of vertical padding,
		/// against 3 for ordinary cells.
		/// </summary>
		public Func<IContainer, IContainer> CellStyleEnd { get; set; } = desc => desc.BorderTop(.75f).PaddingVertical(4);

		public string MwstStr { get; set; } = "MwSt.";

		public Func<decimal, string> AmountFormatFunc { get; set; } = EuroFormat.TrailingAmount;
	}

	/// <summary>Style options for the payment QR code block.</summary>
	public class QrCodeStyle
	{
		/// <summary>
		/// Draws a 0.75 point black frame with 0.2 cm rounded corners and 2 points of inner padding
		/// around the QR code.
		/// </summary>
		public Func<IContainer, IContainer> BorderStyle { get; set; } = desc => desc
			.Border(.75f)
			.BorderColor(Colors.Black)
			.CornerRadius(.2f, Unit.Centimetre)
			.Padding(2);

		public Func<TextBlockDescriptor, TextBlockDescriptor> LabelStyle { get; set; } = desc => desc.FontSize(10);
	}

	/// <summary>Whether to show a small date line under the title.</summary>
	protected virtual bool ShowDateLine { get; set; } = false;

	/// <summary>
	/// One instance is shared by every senior table and the general table, so changing a property
	/// here restyles all of them.
	/// </summary>
	protected virtual TableStyles TableStyle { get; set; } = new();
	protected virtual TotalsStyles TotalsStyle { get; set; } = new();

	protected virtual void ComposePageVert(IDocumentContainer container)
	{
		container.Page(page =>
		{
			page.Size(PageSizes.A4);
			page.DefaultTextStyle(x => DefaultTextStyle(x));
			page.MarginTop(PageMarginTopCentimeters, Unit.Centimetre);
			page.MarginBottom(PageMarginBottomCentimeters, Unit.Centimetre);
			page.MarginLeft(PageMarginLeftCentimeters, Unit.Centimetre);
			page.MarginRight(PageMarginRightCentimeters, Unit.Centimetre);

			// The background layer is drawn beneath the header, content and footer.
			page.Background().Element(ComposeBackground);

			page.Header().Element(ComposeHeader);

			// The content padding is added inside the page margins before the body column is
			// composed.
			page.Content().PaddingLeft(ContentPaddingLeftCentimeters, Unit.Centimetre).PaddingRight(ContentPaddingRightCentimeters, Unit.Centimetre).Element(ComposeContent);

			page.Footer().Element(ComposeFooter);
		});
	}

	protected virtual IContainer ComposeBackground(IContainer container)
	{
		if (ShowFoldMarks)
		{
			container.Column(column =>
			{
				// The first mark sits 8.7 cm down; after a 10.5 cm spacer the second follows at
				// about 19.2 cm.
				column.Item().Height(8.7f, Unit.Centimetre);
				column.Item().Width(.3f, Unit.Centimetre).LineHorizontal(.25f);
				column.Item().Height(10.5f, Unit.Centimetre);
				column.Item().Width(.3f, Unit.Centimetre).LineHorizontal(.25f);
			});
		}

		return container;
	}

	protected virtual IContainer ComposeContent(IContainer container)
	{
		container.Column(column =>
		{
			column.Item().Element(ComposeInvoiceTopSection);

			// Each senior group gets its own table in list order; an empty list yields no senior
			// tables.
			foreach (var group in invoice.SeniorGroups)
			{
				column.Item().Element(c => ComposeSeniorItemsTable(c, group));
			}
			// The general table is added only when GeneralItems is set.
			if (invoice.GeneralItems != null)
			{
				column.Item().Element(ComposeGeneralItemsTable);
			}

			// PreventPageBreak keeps each of these three blocks whole; a block that does not fit
			// in the space left on the page moves to the next page.
			column.Item().PreventPageBreak().Element(ComposeTotalBlocks);
			column.Item().PreventPageBreak().Element(ComposeFreeText);
			column.Item().PreventPageBreak().Element(ComposeClosingBlock);

		});
		return container;
	}

	protected virtual IContainer ComposeInvoiceTopSection(IContainer container)
	{
		container.Column(column =>
		{
			column.Item().Element(ComposeAddressAndInfoBox);
			// When enabled, the long German form of the invoice date appears right-aligned 1 cm
			// below the address row.
			if (ShowDateLine)
			{
				column.Item().PaddingTop(1, Unit.Centimetre).AlignRight()
					.Text(GermanDateFormat.LongFormat(invoice.Date));
			}

			column.Item().Element(ComposeTitle);
		});
		return container;
	}

	protected virtual IContainer ComposeAddressAndInfoBox(IContainer container)
	{
		container.Row(row =>
		{
			row.RelativeItem().Element(c => AddressBlockComponent.Compose(c, invoice.Address, LastNameFirst));
			// The info box takes its natural width clamped to 8–12 cm, and the address block fills
			// the rest of the row.
			row.AutoItem().MinWidth(8, Unit.Centimetre).MaxWidth(12, Unit.Centimetre).Element(ComposeInfoBox);
		});
		return container;
	}

	protected virtual IContainer ComposeInfoBox(IContainer container)
	{
		// Shows the QR, IBAN, invoice number, date and page fields, hides the customer number, and
		// labels the custom field "bearbeitet von".
		InfoBoxComponent.Compose(container, invoice.InfoBox, new InfoBoxStyle(ShowQr: true, ShowIban: true, ShowCustomerNumber: false, CustomLabel: "bearbeitet von", ShowInvoiceNumber: true, ShowDate: true, ShowPage: true, InfoBoxPlacement.NextToAddress), InfoBoxLabelStyle);
		return container;
	}

	protected virtual IContainer ComposeTitle(IContainer container)
	{
		// Credit notes get their own heading; all other invoices use the plain title.
		var titleText = invoice.IsCreditNote ? "RECHNUNGS-GUTSCHRIFT" : "RECHNUNG";

		container.PaddingTop(.5f, Unit.Centimetre).Row(row =>
		{
			row.RelativeItem().AlignBottom()
				.Text(titleText)
				.StyleFromFunc(TitleStyle);
		});
		return container;
	}

	protected virtual IContainer ComposeSeniorItemsTable(IContainer container, SeniorGroupReportModel group)
	{
		// Trim drops the joining space when one part is empty, e.g. LastName "Huber" and an empty
		// FirstName give "Huber"; two null parts give "".
		var name = (group.LastName + " " + group.FirstName).Trim();
		LineItemTableComponent.ComposeBrutto(
			container,
			name,
			group.LineItems,
			TableStyle,
			Info1Selector(group),
			Info2Selector(group));
		return container;
	}

	protected virtual IContainer ComposeGeneralItemsTable(IContainer container)
	{
		if (invoice.GeneralItems is not null)
		{
			// General items use a fixed heading and pass no info values.
			LineItemTableComponent.ComposeBrutto(container, "Allgemeiner Rechnungsposten", invoice.GeneralItems, TableStyle, null, null);
		}
		return container;
	}

	protected virtual IContainer ComposeTotalBlocks(IContainer container)
	{
		// The totals component reads the amounts straight from the invoice model.
		TotalsBlockComponent.ComposeBrutto(container, invoice, TotalsStyle);
		return container;
	}

	protected virtual IContainer ComposeFreeText(IContainer container)
	{
		container.Row(row =>
		{
			// The free text takes the remaining width, and the QR code sits to its right at its
			// own width.
			row.RelativeItem().Element(c => FreeTextComponent.Compose(c, invoice.Text));
			row.AutoItem().Element(ComposeQrCode);
		});
		return container;
	}

	protected virtual IContainer ComposeQrCode(IContainer container)
	{
		// No QR is drawn for a zero or negative total, e.g. 0 or -50, or when TryBuild fails; the
		// built payload is discarded because the call only serves as a check.
		if (invoice is not null && invoice.TotalAmount > 0m
			&& EpcQrPayload.TryBuild(RecipientReportModel, invoice.TotalAmount, invoice.InvoiceNumber, out _))
		{
			// PaymentQrComponent gets the same recipient, amount and number that passed the check,
			// in a fresh default QrCodeStyle.
			container.PaddingTop(.5f, Unit.Centimetre).PaddingLeft(.5f, Unit.Centimetre).Element(c =>
				PaymentQrComponent.Compose(c, RecipientReportModel, invoice.TotalAmount, invoice.InvoiceNumber,
					new QrCodeStyle()));
		}
		return container;
	}

	protected virtual IContainer ComposeClosingBlock(IContainer container)
	{
		// The closing lines are fixed text, placed 1 cm below the preceding block.
		container.PaddingTop(1, Unit.Centimetre)
			.Column(column =>
			{
				column.Item().Text("Mit freundlichen Grüßen");
				column.Item().Text("Pflegeeinrichtung ABC");
				column.Item().PaddingTop(0.3f, Unit.Centimetre).Text("Mustermax Max");
			});

		return container;
	}

	/// <summary>
	/// QuestPDF repeats the header on each page, so subclasses must keep it to a height that leaves
	/// room for content.
	/// </summary>
	protected abstract IContainer ComposeHeader(IContainer container);

	/// <summary>
	/// The footer likewise repeats on each page, sitting inside the bottom margin.
	/// </summary>
	protected abstract IContainer ComposeFooter(IContainer container);
}
