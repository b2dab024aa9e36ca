/*
 * Lays out an invoice cover page as one QuestPDF column with five stacked sections: an address
 * block beside a contact block, a right-aligned date and UID block, bold invoice details, a totals
 * table, and a bordered free-text box. Compose adds these sections top to bottom with fixed
 * padding between them. It hands the table to TotalsTable, which renders the model's line items
 * followed by net, tax, gross and deduction rows. Optional text that is missing is replaced with
 * dotted placeholders through OrDefault.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

public static class BhDeckblattContentComponent
{
    /// <summary>
    /// Returns the value unless it is null, empty or whitespace only; in those cases the fallback
    /// placeholder is printed instead.
    /// </summary>
    private static string OrDefault(string? value, string fallback) =>
        !string.IsNullOrWhiteSpace(value) ? value : fallback;

    public static void Compose(IContainer container, BhDeckblattReportModel model, string uidNumber)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Element(c => AddressBlockComponent.Compose(c, model.Address, lastNameFirst: false));
                // The contact block is an auto-width item, so it takes only the width its text
                // needs and leaves the rest of the row to the address block.
                row.AutoItem().PaddingTop(0.5f, Unit.Centimetre).Column(kontakt =>
                {
                    kontakt.Item().AlignRight().Text("Kontakt f. Rückfragen:");
                    // The name row is always printed, with a placeholder when no name is set; the
                    // phone and mail rows below appear only when they have non-blank values.
                    kontakt.Item().AlignRight().Text("Name: " + OrDefault(model.KontaktName, "…."));
                    if (!string.IsNullOrWhiteSpace(model.KontaktTelefon))
                        kontakt.Item().AlignRight().Text("Telefonnummer: " + OrDefault(model.KontaktTelefon, "…."));
                    if (!string.IsNullOrWhiteSpace(model.KontaktMail))
                        kontakt.Item().AlignRight().Text("Mailadresse: " + OrDefault(model.KontaktMail, "…."));
                });
            });

            column.Item().PaddingTop(1, Unit.Centimetre).Column(uid =>
            {
                uid.Item().AlignRight().Text(GermanDateFormat.ShortFormat(model.Rechnungsdatum) ?? "");
                uid.Item().AlignRight().Text("Ihre UID-Nr.: " + model.KostenträgerUid);
                // A blank uidNumber argument falls back to a placeholder, while the payer's UID is
                // printed as given.
                uid.Item().AlignRight().Text("Unsere UID-Nr.: " + OrDefault(uidNumber, "ATU….."));
            });

            column.Item().PaddingTop(0.5f, Unit.Centimetre).Column(info =>
            {
                info.Item().Text("Rechnungsnummer: " + model.RechnungsNummer).Bold();
                info.Item().Text("Datenträgerrechnung: J").Bold();
                info.Item().Text("Abrechnungszeitraum: " + OrDefault(model.Abrechnungszeitraum, "…….")).Bold();
            });

            column.Item().PaddingTop(0.5f, Unit.Centimetre).Element(c => TotalsTable(c, model));

            column.Item().PaddingTop(1, Unit.Centimetre).Border(1).Padding(5).MinHeight(1, Unit.Centimetre).Text(model.Rechungstext).AlignCenter();
        });
    }

    /// <summary>
    /// The table has six columns, and QuestPDF places cells left to right, wrapping to the next row
    /// after the sixth. Every row below must therefore add exactly six cells, or all later cells
    /// shift.
    /// </summary>
    private static void TotalsTable(IContainer container, BhDeckblattReportModel model)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                // The description column takes whatever width remains after the five fixed-width
                // columns.
                cols.RelativeColumn();
                cols.ConstantColumn(2.11f, Unit.Centimetre);
                cols.ConstantColumn(1.92f, Unit.Centimetre);
                cols.ConstantColumn(1.88f, Unit.Centimetre);
                cols.ConstantColumn(1.79f, Unit.Centimetre);
                cols.ConstantColumn(3.14f, Unit.Centimetre);
            });

            table.Header(header =>
            {
                static IContainer CellStyle(IContainer c) => c.Border(0.5f).PaddingVertical(2).PaddingHorizontal(5);
                header.Cell().Element(CellStyle).Text("Leistungsbezeichnung").Bold();
                header.Cell().Element(CellStyle).Text("Menge").Bold();
                header.Cell().Element(CellStyle).Text("Tarif").Bold();
                header.Cell().Element(CellStyle).Text("Einheit").Bold();
                header.Cell().Element(CellStyle);
                header.Cell().Element(CellStyle).AlignRight().Text("Summe").Bold();
            });

            static IContainer Cell(IContainer c) => c.Border(0.5f).PaddingVertical(2).PaddingHorizontal(5);

            foreach (var line in model.Zeilen)
            {
                table.Cell().Element(Cell).Text(line.Bezeichnung);
                table.Cell().Element(Cell).AlignRight().Text(EuroFormat.Quantity(line.Menge));
                table.Cell().Element(Cell).AlignRight().Text(EuroFormat.Number(line.Tarif));
                table.Cell().Element(Cell).Text(line.Einheit);
                table.Cell().Element(Cell).Text("EUR").AlignRight();
                table.Cell().Element(Cell).AlignRight().Text(EuroFormat.Number(line.Summe));
            }

            // Totals section
            table.Cell().Element(Cell).Text(" ");
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);

            // Writes the label in the first column and the amount in the last, with four empty
            // cells between; a null amount leaves the sum cell empty.
            void SummaryRow(string label, decimal? amount, bool bold = false)
            {
                table.Cell().Element(Cell).Text(label).Bold(bold);
                table.Cell().Element(Cell);
                table.Cell().Element(Cell);
                table.Cell().Element(Cell);
                table.Cell().Element(Cell);
                table.Cell().Element(Cell).AlignRight().Text(amount.HasValue ? EuroFormat.Number(amount.Value) : "").Bold(bold);
            }

            SummaryRow("Gesamtbetrag Netto", model.Netto);
            // The label reads as a surcharge when the rate equals the surcharge constant and as
            // VAT otherwise; the formatted rate appears in either label.
            SummaryRow(model.UstSatz == Constants.BhSurchargeAmount ? "zuzügl. " + EuroFormat.Percent(model.UstSatz) + " Ausgleich." : "zuzügl. " + EuroFormat.Percent(model.UstSatz) + " USt.", model.UstBetrag);
            SummaryRow("Rechnungsbetrag Brutto", model.Brutto, bold: true);

            table.Cell().Element(Cell).Text(" ");
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);
            table.Cell().Element(Cell);

            // After a second spacer row come the deductions and the final amount due.
            SummaryRow("abzgl. Eigenerläge", model.Eigenerlaege);
            SummaryRow("abzgl. Akonto/Taschengeld", model.Akonto);
            SummaryRow("Zu zahlender Betrag", model.ZuZahlen, bold: true);
        });
    }
}
