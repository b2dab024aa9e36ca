/*
 * Renders a block of labelled invoice fields, such as date, number and account details, as a
 * column of rows. Compose can wrap the content in a thin border with padding. Content decides
 * which rows appear, based on the style flags and on whether each value is present. InfoLine draws
 * each row as a fixed-width, right-aligned label beside its value, with the label styled by the
 * caller's labelStyle function.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Rendering.Formatting;

namespace Ixletor.Rechnung.Rendering.Components;

public static class InfoBoxComponent
{
    public static void Compose(IContainer container, InfoBoxReportModel infoBox, InfoBoxStyle style, Func<TextSpanDescriptor, TextSpanDescriptor> labelStyle)
    {
        if (style.ShowBorder)
        {
            container.Border(0.75f).Padding(5).Element(inner => Content(inner, infoBox, style, labelStyle));
        }
        else
        {
            container.Element(inner => Content(inner, infoBox, style, labelStyle));
        }
    }

    private static void Content(IContainer inner, InfoBoxReportModel infoBox, InfoBoxStyle style, Func<TextSpanDescriptor, TextSpanDescriptor> labelStyle)
    {
        inner.Column(column =>
        {
            column.Spacing(4);
            if (style.ShowDateRow)
                InfoLine(column, "Rechnungsdatum", GermanDateFormat.ShortFormat(infoBox.Date), style, labelStyle);
            InfoLine(column, "Rechnungsnummer", infoBox.InvoiceNumber, style, labelStyle);
            // These optional rows need both their style flag and a non-empty value.
            if (style.ShowAccountNumberRow && !string.IsNullOrEmpty(infoBox.AccountNumber))
                InfoLine(column, "Kt.Nr./St.Nr.", infoBox.AccountNumber, style, labelStyle);
            if (style.ShowDebtorNumberRow && !string.IsNullOrEmpty(infoBox.DebtorNumber))
                InfoLine(column, "Debitoren-Nr.", infoBox.DebtorNumber, style, labelStyle);
            // The payer UID row has no style flag and shows whenever a value is present.
            if (!string.IsNullOrEmpty(infoBox.VatId))
                InfoLine(column, "Kostenträger-UID", infoBox.VatId, style, labelStyle);
            if (style.ShowBankAccountRow && !string.IsNullOrEmpty(infoBox.BankAccountNumber))
                InfoLine(column, "Konto für Abbuchung", infoBox.BankAccountNumber, style, labelStyle);
            // This row is always printed, under a caller-chosen label; a null value becomes an
            // empty cell.
            InfoLine(column, style.ProcessedByLabel, infoBox.ProcessedBy ?? string.Empty, style, labelStyle);
        });
    }

    private static void InfoLine(ColumnDescriptor column, string label, string value, InfoBoxStyle style, Func<TextSpanDescriptor, TextSpanDescriptor> labelStyle)
    {
        var labelText = style.LabelsEndWithColon ? label + ":" : label;
        column.Item().Row(row =>
        {
            // The fixed 3.2 cm label column keeps values aligned across rows; each value is capped
            // at 8 cm wide.
            row.ConstantItem(3.2f, Unit.Centimetre).AlignRight().Text(labelText).StyleFromFunc(labelStyle);
            row.AutoItem().MaxWidth(8, Unit.Centimetre).PaddingLeft(8).Text(value);
        });
    }
}
