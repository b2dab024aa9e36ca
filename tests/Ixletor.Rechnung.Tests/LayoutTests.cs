/*
 * Renders assembled sample invoices through InvoiceProvider with a named template, then reads the
 * PDF's words and QR code back with the Pdf helper. The tests cover the default and BH layouts, a
 * credit note, the net totals block on its own page, and the EPC payment payload with its limits.
 * The static constructor applies the QuestPDF license before any test in the class renders.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Klient;
using Ixletor.Rechnung.Rendering;
using Ixletor.Rechnung.Rendering.Components;
using Ixletor.Rechnung.Reporting;
using Ixletor.Rechnung.Web.Reporting;
using static Ixletor.Rechnung.Tests.SampleData;

namespace Ixletor.Rechnung.Tests;

public class LayoutTests
{
    /// <summary>
    /// Runs once, before the first test of this class creates a document.
    /// </summary>
    static LayoutTests() => QuestPdfLicense.Apply();

    /// <summary>
    /// Every raw sample here holds one invoice, so Single takes it.
    /// </summary>
    private static InvoiceReportModel Model(Web.Data.DbModels.RechnungRohdaten raw, InvoiceType type = InvoiceType.BHGrpPsy)
        => new InvoiceAssembler().Build(raw, type).Single();

    /// <summary>Compares without blanks: how words split and wrap depends on the fonts at hand.</summary>
    private static void AssertContainsAll(string text, params string[] parts)
        => Assert.All(parts, part => Assert.Contains(part.Replace(" ", ""), text.Replace(" ", "")));

    /// <summary>
    /// The template name selects the layout, and the result is taken as non-null.
    /// </summary>
    private static byte[] Render(InvoiceReportModel model, string template)
        => new InvoiceProvider().GetInvoiceClass(Guid.Empty, template, model)!.GeneratePdf();

    [Fact]
    public void Default_layout_prints_every_block_and_the_payment_code()
    {
        // "tdRechnung" is the default layout.
        var pdf = Render(Model(Invoice()), "tdRechnung");
        var text = Pdf.Text(pdf);

        AssertContainsAll(text,
            "An das", "Amt der Landesregierung", "Abteilung Soziales", "Hofgasse 12", "8010 Graz",
            "Rechnungsdatum", "30.11.2026", "Rechnungsnummer R-1", "Kt.Nr./St.Nr.", "KT-100", "Kostenträger-UID ATU12345678",
            "Konto für Abbuchung AT611904300234573201", "bearbeitet von Huber Anna", "RECHNUNG",
            "Auer Maria 1234-01.01.40 S-11", "Tarif 2 DZ 30 100,00 10% 3.000,00 €", "Summe 2.450,00 €",
            "Allgemeiner Rechnungsposten", "Telefonkosten", "Rechnungsbetrag 5.573,00 €", "verrechnete MwSt. 4% 108,00 €",
            "Zahlbar binnen 14 Tagen.", "Mit freundlichen Grüßen", "RNr.: R-1 Seite 1 von");
        // The default layout prints no debtor number label.
        Assert.DoesNotContain("Debitoren-Nr.", text);
        // The expected payee is a fixed recipient with its own IBAN and empty BIC, not the cost
        // bearer's account from the sample data. The amount is the invoice total and the text is
        // the invoice number.
        Assert.Equal(EpcQrPayload.Build(new("Pflegeverein Musterhaus", "AT0000000000", ""), 5573.00m, "R-1"), Pdf.QrText(pdf));
    }

    [Fact]
    public void Bh_layout_prints_marked_sum_compensation_pocket_money_and_own_contributions()
    {
        // Senior 12's zero-rate line is a self-payer line: 4 % compensation backed out.
        var raw = Invoice() with
        {
            Rechnungsposten = [.. Invoice().Rechnungsposten, Posten(6, 1, 6, "Tarif 1", 1, 104m, 0)],
            SeniorZuordnungen = [.. Invoice().SeniorZuordnungen, Senior(12, "Ortner", "Franz", 6, 1)],
        };
        // The added 104 at 0 % is backed out to 100 plus 4 compensation. The marked sum grows to
        // 5712.50 + 100 = 5812.50, compensation to 108 + 4 = 112, and the total to 5573 + 104 =
        // 5677.
        var pdf = Render(Model(raw, InvoiceType.Selbstzahler), "tdRechnungBH");
        var text = Pdf.Text(pdf);

        AssertContainsAll(text,
            "Tarif 2 DZ 30 100,00 10% 3.000,00 €*", "Eigenmittel 1 - 500,00 0% - 500,00 € Taschengeld",
            "Ortner Franz 1234-01.01.40 S-12 Anzahl Tarif Betrag Tarif 1 1 100,00 100,00 €* 4% Ausgleich 4,00 €",
            "Summe der mit * markierten Leistungen 5.812,50 €", "Summe 4% Ausgleich 112,00 € (Umsatzsteuerfreie Umsätze",
            "zuzüglich MwSt. 10% 300,00 €", "Summe Taschengelder - 50,00 €", "Summe der einbehaltenen Eigenerlage - 500,00 €",
            "Rechnungsbetrag 5.677,00 €", "RNr.: R-1 Seite 1 von");
        // EPC amounts use a dot and two decimals after "EUR".
        Assert.Contains("EUR5677.00", Pdf.QrText(pdf));
    }

    [Fact]
    public void Credit_note_prints_its_credit_and_no_payment_code()
    {
        // The credit note sample totals −220.
        var pdf = Render(Model(CreditNote()), "tdRechnungBH");
        var text = Pdf.Text(pdf);

        AssertContainsAll(text, "RECHNUNGS-GUTSCHRIFT", "Rechnungsbetrag (entspricht einer Gutschrift von: 220,00", "- 220,00 €");
        // No square filled rectangles are found, so the credit note carries no QR code.
        Assert.Null(Pdf.QrText(pdf));
    }

    [Fact]
    public void Net_totals_compose_net_amount_vat_rows_and_total()
    {
        var text = Pdf.Text(new NetTotals(Model(Invoice())).GeneratePdf());

        // Net amount, then one row per VAT rate in the model's order, then the total, all in one
        // running text.
        AssertContainsAll(text, "Nettobetrag 5.162,50 € verrechnete MwSt. 10% 300,00 € verrechnete MwSt. 4% 108,00 € verrechnete MwSt. 20% 2,50 € Rechnungsbetrag 5.573,00 €");
    }

    [Fact]
    public void Payment_payload_follows_epc_and_needs_name_iban_and_amount()
    {
        var recipient = new PaymentRecipientReportModel("Pflegeverein Musterhaus", "AT611904300234573201", "BKAUATWW");

        // EPC lines in order: service tag, version 002, character set 1, SCT, BIC, name, IBAN and
        // amount. The two empty lines are purpose and structured reference, and the invoice number
        // goes in the unstructured text.
        Assert.Equal("BCD\n002\n1\nSCT\nBKAUATWW\nPflegeverein Musterhaus\nAT611904300234573201\nEUR1234.50\n\n\nR-1",
            EpcQrPayload.Build(recipient, 1234.5m, "R-1"));
        // A blank IBAN, an empty name, a zero amount and an amount above the EPC limit of
        // 999999999.99 are all rejected.
        Assert.All(new[] { (recipient with { Iban = " " }, 1m), (recipient with { Name = "" }, 1m), (recipient, 0m), (recipient, 1_000_000_000m) },
            c => Assert.False(EpcQrPayload.TryBuild(c.Item1, c.Item2, "R-1", out _)));
        // Build throws where TryBuild returns false.
        Assert.Throws<ArgumentException>(() => EpcQrPayload.Build(recipient, 0m, "R-1"));
    }

    /// <summary>The net totals block on a page of its own: the library offers it, no layout uses it.</summary>
    private sealed class NetTotals(InvoiceReportModel invoice) : IDocument
    {
        public DocumentMetadata GetMetadata() => InvoiceDoc.MetadataFor("Netto");

        public DocumentSettings GetSettings() => InvoiceDoc.PdfSettings();

        /// <summary>
        /// Puts only the net totals block on one page, with default totals styles.
        /// </summary>
        public void Compose(IDocumentContainer container)
            => container.Page(page => page.Content().Element(c => TotalsBlockComponent.ComposeNetto(c, invoice, new InvoiceDoc.TotalsStyles())));
    }
}
