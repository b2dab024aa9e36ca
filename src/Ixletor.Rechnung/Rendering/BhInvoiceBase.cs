using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Components;

namespace Ixletor.Rechnung.Rendering;

/// <summary>
/// BH layout: the line-item tables carry the marker column and the totals show the marked sum,
/// the compensation, pocket money and own contributions. Header, footer and payment recipient come
/// from the concrete layout.
/// </summary>
public abstract class BhInvoiceBase(InvoiceReportModel invoice) : InvoiceDoc(invoice)
{
	protected override IContainer ComposeSeniorItemsTable(IContainer container, SeniorGroupReportModel group)
	{
		var name = (group.LastName + " " + group.FirstName).Trim();
		LineItemTableComponent.ComposeBh(container, name, group.LineItems, TableStyle, Info1Selector(group), Info2Selector(group));
		return container;
	}

	protected override IContainer ComposeGeneralItemsTable(IContainer container)
	{
		if (Invoice.GeneralItems is not null)
		{
			LineItemTableComponent.ComposeBh(container, "Allgemeiner Rechnungsposten", Invoice.GeneralItems, TableStyle);
		}
		return container;
	}

	protected override IContainer ComposeTotalBlocks(IContainer container)
	{
		TotalsBlockComponent.ComposeBh(container, Invoice, TotalsStyle);
		return container;
	}
}
