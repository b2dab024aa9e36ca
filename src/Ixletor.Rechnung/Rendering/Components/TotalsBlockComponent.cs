/*
 * Lays out the closing totals block of an invoice PDF with QuestPDF in three variants: gross, net,
 * and a variant with marked-service, surcharge, pocket-money and Eigenerlage rows. Each public
 * method wraps the container the same way and fills one table cell by cell. QuestPDF places cells
 * left to right and starts a new row once the columns are used up, so each row's spans must add up
 * to the column count or every later row shifts. Amount text and styles come from the passed
 * TotalsStyles, while percentages go through EuroFormat.Percent.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

public static class TotalsBlockComponent
{
    /// <summary>
    /// Builds a three-column table with the total first, followed by one line per VAT entry showing
    /// the VAT contained in that total.
    /// </summary>
    public static void ComposeBrutto(IContainer container, InvoiceReportModel invoice, InvoiceDoc.TotalsStyles totalsStyles)
    {
        // ShowEntire keeps the whole block together on one page instead of letting the table split
        // across a page break; the same wrapper chain opens all three methods.
        container
            .ShowEntire()
            .PaddingTop(0.5f, Unit.Centimetre)
            .Element(totalsStyles.TopLineStyle)
            .Column(column =>
        {
            column.Item().Table(table =>
            {
                // The wide relative column holds labels, the 1 cm column holds the VAT rate and
                // the 2.3 cm column holds amounts. The total row spans the last two columns, so it
                // uses 1 + 2 = 3 cells.
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(1);
                    cols.ConstantColumn(1, Unit.Centimetre);
                    cols.ConstantColumn(2.3f, Unit.Centimetre);
                });

                // For a credit note the total is negative, and the label repeats it negated. For
                // example, a TotalAmount of -50 reads as a credit of AmountFormatFunc(50), while
                // the amount cell still shows -50.
                string totalLabel = invoice.IsCreditNote
                    ? "Rechnungsbetrag (entspricht einer Gutschrift von: " + totalsStyles.AmountFormatFunc(-invoice.TotalAmount) + ")"
                    : "Rechnungsbetrag";

                table.Cell()
                    .Element(totalsStyles.CellStyleEnd)
                    .Text(totalLabel)
                    .StyleFromFunc(totalsStyles.TotalLabelStyle);

                table.Cell().ColumnSpan(2)
                    .Element(totalsStyles.CellStyleEnd)
                    .Text(totalsStyles.AmountFormatFunc(invoice.TotalAmount))
                    .StyleFromFunc(totalsStyles.TotalLabelStyle)
                    .AlignRight();

                // Each VAT line adds exactly three cells (label, rate, amount), so each entry
                // fills one row. An empty VatLines list leaves only the total row and the closing
                // cell.
                foreach (var vat in invoice.VatLines)
                {
                    table.Cell()
                        .Element(totalsStyles.CellStyle)
                        .Text("verrechnete " + totalsStyles.MwstStr)
                        .StyleFromFunc(totalsStyles.LineLabelStyle)
                        .AlignRight();

                    table.Cell()
                        .Element(totalsStyles.CellStyle)
                        .Text(EuroFormat.Percent(vat.Rate))
                        .AlignRight();

                    table.Cell()
                        .Element(totalsStyles.CellStyle)
                        .Text(totalsStyles.AmountFormatFunc(vat.Amount))
                        .AlignRight();
                }

                // A single empty cell spanning all three columns closes the table with the end
                // style, after the VAT rows.
                table.Cell().ColumnSpan(3)
                    .Element(totalsStyles.CellStyleEnd);
            });
        });
    }

    /// <summary>
    /// Builds a four-column variant in which every row ends with an empty 0.2 cm spacer cell, so
    /// each row is label + two-column amount + spacer, or label + rate + amount + spacer.
    /// </summary>
    public static void ComposeBh(IContainer container, InvoiceReportModel invoice, InvoiceDoc.TotalsStyles totalsStyles)
    {
        container
            .ShowEntire()
            .PaddingTop(0.5f, Unit.Centimetre)
            .Element(totalsStyles.TopLineStyle)
            .Column(column =>
        {
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(1);
                    cols.ConstantColumn(1, Unit.Centimetre);
                    cols.ConstantColumn(2.3f, Unit.Centimetre);
                    cols.ConstantColumn(0.2f, Unit.Centimetre);
                });

                table.Cell().Element(totalsStyles.CellStyle)
                    .Text("Summe der mit * markierten Leistungen")
                    .StyleFromFunc(totalsStyles.LineLabelStyle);
                table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyle)
                    .Text(totalsStyles.AmountFormatFunc(invoice.MarkedTotalAmount))
                    .AlignRight();
                // This is the spacer cell that completes the four-cell row. It is needed after
                // each row in this method.
                table.Cell();

                foreach (var vat in invoice.VatLines)
                {
                    // A VAT line whose rate equals Constants.BhSurchargeAmount is shown as a
                    // surcharge row with a two-line label and no separate rate cell. Its amount
                    // spans both value columns, and continue skips the regular VAT row.
                    if (vat.Rate == Constants.BhSurchargeAmount)
                    {
                        table.Cell().Element(totalsStyles.CellStyle).Column(col =>
                        {
                            col.Item()
                                .Text("Summe " + EuroFormat.Percent(vat.Rate) + " Ausgleich")
                                .StyleFromFunc(totalsStyles.LineLabelStyle);
                            col.Item()
                                .Text("(Umsatzsteuerfreie Umsätze gem. § 6 Abs. 1 Z 18 UstG iVm § 3 Abs. 2 GSBG)")
                                .StyleFromFunc(totalsStyles.LineLabelStyle);
                        });
                        table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyle)
                            .Text(totalsStyles.AmountFormatFunc(vat.Amount)).AlignRight();
                        table.Cell();
                        continue;
                    }

                    // Regular VAT lines here are labelled as added on top, unlike the gross
                    // variant, and show their rate in its own column.
                    table.Cell().Element(totalsStyles.CellStyle)
                        .Text("zuzüglich " + totalsStyles.MwstStr)
                        .StyleFromFunc(totalsStyles.LineLabelStyle);
                    table.Cell().Element(totalsStyles.CellStyle)
                        .Text(EuroFormat.Percent(vat.Rate)).AlignRight();
                    table.Cell().Element(totalsStyles.CellStyle)
                        .Text(totalsStyles.AmountFormatFunc(vat.Amount)).AlignRight();
                    table.Cell();
                }

                decimal pocketMoneySummaryAmount = invoice.TotalPocketMoneyAmount;
                // The pocket-money row appears only when the sum is nonzero, so a zero total adds
                // no row and no cells. Both positive and negative sums are shown.
                if (Math.Abs(pocketMoneySummaryAmount) > 0.0m)
                {
                    table.Cell().Element(totalsStyles.CellStyle)
                        .Text("Summe Taschengelder")
                        .StyleFromFunc(totalsStyles.LineLabelStyle);
                    table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyle)
                        .Text(totalsStyles.AmountFormatFunc(pocketMoneySummaryAmount)).AlignRight();
                    table.Cell();
                }

                table.Cell().Element(totalsStyles.CellStyle)
                    .Text("Summe der einbehaltenen Eigenerlage")
                    .StyleFromFunc(totalsStyles.LineLabelStyle);
                table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyle)
                    .Text(totalsStyles.AmountFormatFunc(invoice.EigenerlagTotalAmount)).AlignRight();
                table.Cell();

                string totalLabel = invoice.IsCreditNote
                    ? "Rechnungsbetrag (entspricht einer Gutschrift von: " + totalsStyles.AmountFormatFunc(-invoice.TotalAmount) + ")"
                    : "Rechnungsbetrag";
                // The total row uses the end style on all four of its cells, the spacer included,
                // so the styling stays the same across the full width.
                table.Cell().Element(totalsStyles.CellStyleEnd)
                    .Text(totalLabel).StyleFromFunc(totalsStyles.TotalLabelStyle);
                table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyleEnd)
                    .Text(totalsStyles.AmountFormatFunc(invoice.TotalAmount)).StyleFromFunc(totalsStyles.TotalLabelStyle)
                    .AlignRight();
                table.Cell().Element(totalsStyles.CellStyleEnd);
                // A single empty cell spanning all four columns closes the table.
                table.Cell().ColumnSpan(4).Element(totalsStyles.CellStyleEnd);
            });
        });
    }

    /// <summary>
    /// Builds the net variant with the net sum first, then the VAT lines, then the gross total. The
    /// total label is always plain "Rechnungsbetrag" here, whatever the value of IsCreditNote.
    /// </summary>
    public static void ComposeNetto(IContainer container, InvoiceReportModel invoice, InvoiceDoc.TotalsStyles totalsStyles)
    {
        container
            .ShowEntire()
            .PaddingTop(0.5f, Unit.Centimetre)
            .Element(totalsStyles.TopLineStyle)
            .Column(column =>
        {
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The leading relative column is an empty filler that pushes labels, rates
                        // and amounts toward the right edge. Labels sit in the 4.7 cm column.
                        cols.RelativeColumn();
                        cols.ConstantColumn(4.7f, Unit.Centimetre);
                        cols.ConstantColumn(1, Unit.Centimetre);
                        cols.ConstantColumn(2.3f, Unit.Centimetre);
                    });

                    // A null rate leaves the rate cell empty but still writes it, so the net row
                    // keeps its four cells.
                    AddRow("Nettobetrag", null, invoice.TotalNetAmount);

                    foreach (var vat in invoice.VatLines)
                        AddRow("verrechnete " + totalsStyles.MwstStr, EuroFormat.Percent(vat.Rate), vat.Amount);

                    // The total row starts with the empty filler cell and then spans the amount
                    // over the rate and amount columns: 1 + 1 + 2 = 4 cells.
                    table.Cell();
                    table.Cell().Element(totalsStyles.CellStyleEnd)
                         .Text("Rechnungsbetrag").StyleFromFunc(totalsStyles.TotalLabelStyle);
                    table.Cell().ColumnSpan(2).Element(totalsStyles.CellStyleEnd)
                         .Text(FormatAmount(invoice.TotalAmount)).StyleFromFunc(totalsStyles.TotalLabelStyle)
                         .AlignRight();

                    table.Cell().ColumnSpan(4).Element(totalsStyles.CellStyleEnd);

                    // The local functions are declared after their first use, which C# allows.
                    // FormatAmount only forwards to AmountFormatFunc so that AddRow and the total
                    // row share one formatter.
                    string FormatAmount(decimal value) => totalsStyles.AmountFormatFunc(value);

                    // Writes exactly 4 cells: filler, label, rate, amount.
                    void AddRow(string label, string? rate, decimal amount)
                    {
                        // This is the empty filler cell for the relative column. Without it the
                        // label would move into the filler column.
                        table.Cell();
                        table.Cell().Element(totalsStyles.CellStyle)
                             .AlignRight()
                             .Text(label)
                             .StyleFromFunc(totalsStyles.LineLabelStyle);
                        // The rate cell is right-aligned like the amount, so percentages line up
                        // under each other across the VAT rows.
                        table.Cell().Element(totalsStyles.CellStyle)
                             .AlignRight()
                             .Text(rate ?? string.Empty)
                             .StyleFromFunc(totalsStyles.LineLabelStyle);
                        table.Cell().Element(totalsStyles.CellStyle)
                             .AlignRight()
                             .Text(FormatAmount(amount));
                    }
                });
            });
    }
}
