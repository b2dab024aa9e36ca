/*
 * Tests InvoiceAssembler.Build on raw data built in memory by SampleData, with no database
 * involved. Build returns one report model per raw invoice. The tests cover senior groups with
 * subtotals, general items, VAT lines and totals, credit notes, and how the invoice types
 * Selbstzahler and Bewohner change line prices and amounts. The expected numbers are traced from
 * the sample postings.
 */
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Web.Data.DbModels;
using Ixletor.Rechnung.Web.Reporting;
using static Ixletor.Rechnung.Tests.SampleData;

namespace Ixletor.Rechnung.Tests;

using Rechnung = Ixletor.Rechnung.Web.Data.DbModels.Rechnung;

public class InvoiceAssemblerTests
{
    [Fact]
    public void Builds_groups_general_items_and_totals()
    {
        // The sample holds one invoice, so Build must return exactly one model.
        var invoice = Assert.Single(new InvoiceAssembler().Build(Invoice(), InvoiceType.BHGrpPsy));

        Assert.Equal(("R-1", "Amt der Landesregierung", "Huber Anna", "KT-100"),
            (invoice.InvoiceNumber, invoice.Address.LastName, invoice.InfoBox.ProcessedBy, invoice.InfoBox.AccountNumber));
        // Seniors by surname, each with its net subtotal because there are two.
        Assert.Equal(["Auer", "Berger"], invoice.SeniorGroups.Select(g => g.LastName));
        // Auer: 30 · 90 = 2700. Berger: 3000 − 500 − 50 = 2450, so own contributions and pocket
        // money reduce the subtotal.
        Assert.Equal([2700m, 2450m], invoice.SeniorGroups.Select(g => g.LineItems.Subtotal!.Value));
        Assert.Equal(["Tarif 2 DZ", "Eigenmittel", "Taschengeld"], invoice.SeniorGroups[1].LineItems.Items.Select(i => i.Description));
        Assert.True(invoice.SeniorGroups[1].LineItems.ShowVatColumn);
        // Posting 5 has no senior posting id, so it is the only general item.
        Assert.Equal("Telefonkosten", Assert.Single(invoice.GeneralItems.Items).Description);

        // One VAT line per non-zero rate: 10 % of 3000 = 300, 4 % of 2700 = 108, 20 % of 12.50 =
        // 2.50. The 0 % lines add none.
        Assert.Equal([(10m, 300m), (4m, 108m), (20m, 2.50m)], invoice.VatLines.Select(v => (v.Rate, v.Amount)));
        // Net 2700 + 2450 + 12.50 = 5162.50. Adding VAT 300 + 108 + 2.50 gives 5573.00.
        Assert.Equal((5162.50m, 5573.00m), (invoice.TotalNetAmount, invoice.TotalAmount));
        // The marked sum leaves out own contributions and pocket money: 3000 + 2700 + 12.50 =
        // 5712.50.
        Assert.Equal((5712.50m, -500m, -50m), (invoice.MarkedTotalAmount, invoice.EigenerlagTotalAmount, invoice.TotalPocketMoneyAmount));
        Assert.False(invoice.IsCreditNote);
    }

    [Fact]
    public void Orders_invoices_by_number_and_marks_credit_notes()
    {
        // Merges both samples under numbers R9 and R10. The credit posting is renumbered 9 so that
        // it does not meet postings 1–5 and is linked to senior 10 on invoice 2.
        var raw = Invoice() with
        {
            Rechnungen = [new Rechnung(1, "R9", DateTime.Today, 1, null), new Rechnung(2, "R10", DateTime.Today, 1, null)],
            Rechnungsposten = [.. Invoice().Rechnungsposten, .. CreditNote().Rechnungsposten.Select(p => p with { BPeRechnungsPostenID = 9, SenRechnungsPostenID = 9 })],
            SeniorZuordnungen = [.. Invoice().SeniorZuordnungen, Senior(10, "Berger", "Karl", 9, 2)],
        };

        var invoices = new InvoiceAssembler().Build(raw, InvoiceType.BHGrpPsy);

        // The expected order puts R10 before R9.
        Assert.Equal(["R10", "R9"], invoices.Select(i => i.InvoiceNumber));
        Assert.True(invoices[0].IsCreditNote);
        // −2 days · 100 = −200 net, plus 10 % VAT, gives −220.
        Assert.Equal(-220m, invoices[0].TotalAmount);
        // A single senior gets no subtotal, and an invoice without general lines no general table.
        Assert.Null(Assert.Single(invoices[0].SeniorGroups).LineItems.Subtotal);
        Assert.Null(invoices[0].GeneralItems);
    }

    [Fact]
    public void Selbstzahler_backs_out_the_compensation_of_zero_rate_lines()
    {
        // A zero-rate tariff line at 104 stands for a price with 4 % compensation included.
        var raw = Invoice() with
        {
            Rechnungsposten = [Posten(1, 1, 1, "Tarif 2 DZ", 1, 104m, 0), Posten(2, 1, 2, "Eigenmittel", 1, -500m, 0)],
            SeniorZuordnungen = [Senior(10, "Berger", "Karl", 1, 1), Senior(10, "Berger", "Karl", 2, 1)],
        };

        var invoice = Assert.Single(new InvoiceAssembler().Build(raw, InvoiceType.Selbstzahler));

        var items = invoice.SeniorGroups.Single().LineItems.Items;
        // 104 / 1.04 = 100 net, and the line now carries rate 4.
        Assert.Equal((100m, 4m), (items[0].UnitPrice, items[0].VatRate));
        // Own contributions keep their rate.
        Assert.Equal((-500m, 0m), (items[1].UnitPrice, items[1].VatRate));
        // The backed-out compensation appears as one VAT line: 4 % of 100 = 4.
        Assert.Equal((4m, 4m), (invoice.VatLines.Single().Rate, invoice.VatLines.Single().Amount));
    }

    [Fact]
    public void Bewohner_groups_show_gross_line_amounts()
    {
        var net = new InvoiceAssembler().Build(Invoice(), InvoiceType.BHGrpPsy).Single();
        var gross = new InvoiceAssembler().Build(Invoice(), InvoiceType.Bewohner).Single();

        Assert.Equal(3000m, net.SeniorGroups[1].LineItems.Items[0].Amount);
        // The Bewohner type shows the line gross: 3000 · 1.10 = 3300.
        Assert.Equal(3300m, gross.SeniorGroups[1].LineItems.Items[0].Amount);
        // General items stay net.
        Assert.Equal(12.50m, gross.GeneralItems.Items[0].Amount);
    }
}
