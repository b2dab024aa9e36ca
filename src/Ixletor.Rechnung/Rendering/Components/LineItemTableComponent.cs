/*
 * Lays out invoice line-item tables with QuestPDF in two variants that share one column scheme.
 * That scheme is a 5 cm secondary-description column, a flexible description column, fixed
 * quantity and rate columns, a VAT column only when the table's ShowVatColumn is set, and a 2.3 cm
 * amount column. ComposeBrutto can append a subtotal row below the table. ComposeBh adds a narrow
 * marker column and, when there is no VAT column, an extra adjustment row under matching items.
 * Both methods fill rows cell by cell, so each header and body row must write exactly as many
 * cells as there are columns, or later cells slide into the wrong columns.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

public static class LineItemTableComponent
{
    /// <summary>
    /// Top padding in points, placed above the table and above every body cell; it sets the visible
    /// gap between rows.
    /// </summary>
    private const float RowSpacing = 2f;
    // Width of the right-hand marker column on `ComposeBh` tables.
    internal const float MarkerColumnWidth = 0.2f;

    /// <summary>
    /// Gross variant: one row per line item. When <see cref="LineItemTable.Subtotal"/>
    /// is present a "Summe" row is appended beneath, formatted with the same
    /// <c>TableStyles.LineTotalFormatFunc</c> applied to the line amounts.
    /// </summary>
    public static void ComposeBrutto(IContainer container, string title, LineItemTable table, InvoiceDoc.TableStyles styles, string? vNummer = null, string? seniorNumber = null)
    {
        var showVatColumn = table.ShowVatColumn;

        string FormatAmount(decimal value) => styles.LineTotalFormatFunc(value);

        container.PaddingTop(0.5f, Unit.Centimetre).Column(column =>
        {
            column.Item().PaddingTop(RowSpacing).Table(t =>
            {
                // Every body cell carries its own top padding, and the optional colspan lets a
                // single call cover several columns, as BodyCell(2) does in ComposeBh.
                IContainer BodyCell(uint colspan = 1) => t.Cell().ColumnSpan(colspan).PaddingTop(RowSpacing);

                t.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(5f, Unit.Centimetre);
                    columns.RelativeColumn(1f);
                    columns.ConstantColumn(1f, Unit.Centimetre);
                    columns.ConstantColumn(1.8f, Unit.Centimetre);
                    // This toggle must match the showVatColumn checks in the header and in the
                    // item loop; if one side adds the cell and the other does not, every later
                    // cell in the row lands one column off.
                    if (showVatColumn)
                    {
                        columns.ConstantColumn(1f, Unit.Centimetre);
                    }
                    columns.ConstantColumn(2.3f, Unit.Centimetre);
                });

                t.Header(header =>
                {
                    IContainer HeaderCell(uint colspan = 1) => styles.HeaderCellStyle(header.Cell().ColumnSpan(colspan));

                    // If either number is present, the title shrinks to the 5 cm column and the
                    // numbers take the description column; if both are empty, the title spans both
                    // columns.
                    var hasNumbers = !string.IsNullOrEmpty(vNummer) || !string.IsNullOrEmpty(seniorNumber);

                    HeaderCell(hasNumbers ? 1u : 2u).PaddingVertical(5f).Text(title).StyleFromFunc(styles.NameStyle);
                    if (hasNumbers)
                    {
                        HeaderCell().PaddingVertical(5f).Row(row =>
                        {
                            // The 3 cm slot is reserved even when vNummer is empty, so
                            // seniorNumber always starts at the same horizontal offset.
                            row.ConstantItem(3f, Unit.Centimetre).Text(vNummer);
                            if (!string.IsNullOrEmpty(seniorNumber))
                            {
                                row.RelativeItem(1f).Text(seniorNumber);
                            }
                        });
                    }
                    HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text("Anzahl").StyleFromFunc(styles.LabelStyle);
                    HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text("Tarif").StyleFromFunc(styles.LabelStyle);
                    if (showVatColumn)
                    {
                        HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text(styles.MwstStr).StyleFromFunc(styles.LabelStyle);
                    }
                    HeaderCell()
                        .PaddingVertical(3f).AlignBottom().AlignRight()
                        .Text(styles.BetragHeader).StyleFromFunc(styles.LabelStyle);
                });

                // Each item writes 5 cells without VAT and 6 with it, which matches the column
                // count; a null SecondaryDescription still produces a cell, printed empty.
                foreach (var item in table.Items)
                {
                    BodyCell().Text(item.SecondaryDescription ?? "");
                    BodyCell().Text(item.Description);
                    BodyCell().AlignRight().Text(EuroFormat.Quantity(item.Quantity));
                    BodyCell().AlignRight().Text(EuroFormat.Number(item.UnitPrice));
                    if (showVatColumn)
                    {
                        BodyCell().AlignRight().Text(EuroFormat.Percent(item.VatRate));
                    }
                    BodyCell().AlignRight().Text(FormatAmount(item.Amount));
                }
            });

            if (table.Subtotal.HasValue)
            {
                var grossSubtotal = table.Subtotal.Value;
                // The subtotal sits outside the table in its own row. Its 2.3 cm constant item is
                // as wide as the table's last column, so the figure lines up under the line
                // amounts, and the relative item pushes "Summe" right up against it.
                column.Item().PaddingTop(RowSpacing).Row(row =>
                {
                    row.RelativeItem(1f).AlignRight().PaddingTop(3f).PaddingRight(5f).Text("Summe");
                    row.ConstantItem(2.3f, Unit.Centimetre).AlignRight().PaddingTop(3f).Text(styles.LineTotalFormatFunc(grossSubtotal));
                });
            }
        });
    }

    /// <summary>
    /// Marker variant: per-row <c>IsMarked</c> renders "*" in the right-most
    /// column, and without a VAT column rows with
    /// <c>VatRate == Constants.BhSurchargeAmount</c> get an extra
    /// "Ausgleich" row beneath showing the VAT amount.
    /// </summary>
    public static void ComposeBh(IContainer container, string title, LineItemTable table, InvoiceDoc.TableStyles styles, string? info1 = null, string? info2 = null)
    {
        var showVatColumn = table.ShowVatColumn;

        string FormatAmount(decimal value) => styles.LineTotalFormatFunc(value);

        container.PaddingTop(0.5f, Unit.Centimetre).Column(column =>
        {
            column.Item().PaddingTop(RowSpacing).Table(t =>
            {
                IContainer BodyCell(uint colspan = 1) => t.Cell().ColumnSpan(colspan).PaddingTop(RowSpacing);

                t.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(5f, Unit.Centimetre);
                    columns.RelativeColumn(1f);
                    columns.ConstantColumn(1f, Unit.Centimetre);
                    columns.ConstantColumn(1.8f, Unit.Centimetre);
                    if (showVatColumn)
                    {
                        columns.ConstantColumn(1f, Unit.Centimetre);
                    }
                    columns.ConstantColumn(2.3f, Unit.Centimetre);
                    // The marker column is appended after the amount column, giving 6 columns
                    // without VAT and 7 with it.
                    columns.ConstantColumn(MarkerColumnWidth, Unit.Centimetre);
                });

                t.Header(header =>
                {
                    IContainer HeaderCell(uint colspan = 1) => styles.HeaderCellStyle(header.Cell().ColumnSpan(colspan));

                    var hasInfo = !string.IsNullOrEmpty(info1) || !string.IsNullOrEmpty(info2);

                    // The title is split the same way as in ComposeBrutto, here driven by info1
                    // and info2.
                    HeaderCell(hasInfo ? 1u : 2u).PaddingVertical(5f).Text(title).StyleFromFunc(styles.NameStyle);
                    if (hasInfo)
                    {
                        HeaderCell().PaddingVertical(5f).Row(row =>
                        {
                            row.ConstantItem(3f, Unit.Centimetre).Text(info1);
                            if (!string.IsNullOrEmpty(info2))
                            {
                                row.RelativeItem(1f).Text(info2);
                            }
                        });
                    }
                    HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text("Anzahl").StyleFromFunc(styles.LabelStyle);
                    HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text("Tarif").StyleFromFunc(styles.LabelStyle);
                    if (showVatColumn)
                    {
                        // Unlike ComposeBrutto, the VAT heading here is the fixed text "Mwst."
                        // rather than styles.MwstStr.
                        HeaderCell().PaddingVertical(3f).AlignBottom().AlignRight().Text("Mwst.").StyleFromFunc(styles.LabelStyle);
                    }
                    HeaderCell()
                        .PaddingVertical(3f).AlignBottom().AlignRight()
                        .Text(styles.BetragHeader).StyleFromFunc(styles.LabelStyle);
                    // This empty header cell sits over the marker column and brings the header row
                    // to the full column count.
                    HeaderCell();
                });

                foreach (var item in table.Items)
                {
                    BodyCell().Text(item.SecondaryDescription ?? "");
                    BodyCell().Text(item.Description);
                    BodyCell().AlignRight().Text(EuroFormat.Quantity(item.Quantity));
                    BodyCell().AlignRight().Text(EuroFormat.Number(item.UnitPrice));
                    if (showVatColumn)
                    {
                        BodyCell().AlignRight().Text(EuroFormat.Percent(item.VatRate));
                    }
                    BodyCell().AlignRight().Text(FormatAmount(item.Amount));
                    // The marker cell is written even for unmarked items, left empty, so that the
                    // next row still starts in the first column.
                    if (item.IsMarked)
                    {
                        BodyCell().AlignRight().Text("*");
                    }
                    else
                    {
                        BodyCell();
                    }

                    // This applies only to tables without a VAT column, where the rate has no
                    // column of its own. An item whose VatRate equals Constants.BhSurchargeAmount
                    // gets a second row that shows its VatAmount.
                    if (!showVatColumn && item.VatRate == Constants.BhSurchargeAmount)
                    {
                        // The extra row writes 1 + 1 + 2 + 1 + 1 = 6 cells, matching the six
                        // columns present without VAT. They are a blank secondary cell, the label
                        // under the description, one blank cell spanning quantity and rate, the
                        // VAT amount under the line amounts, and a blank marker cell.
                        BodyCell();
                        BodyCell().Text($"{EuroFormat.Percent(Constants.BhSurchargeAmount)} Ausgleich").StyleFromFunc(styles.LabelStyle);
                        BodyCell(2);
                        BodyCell().Text(FormatAmount(item.VatAmount)).AlignRight();
                        BodyCell();
                    }
                }
            });
        });
    }
}
