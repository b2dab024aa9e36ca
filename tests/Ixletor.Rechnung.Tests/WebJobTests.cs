/*
 * Drives the web app over HTTP against the td45 database: launch page, token login, invoice page,
 * PDF preview and downloads, ZIP exports, the BH export and its faults, logout and the theme
 * script. Hosts 7001–7003 get their selections from the tests themselves. The selections of hosts
 * 1235 and 1236 are used as the loaded database holds them.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Ixletor.Rechnung.Tests;

public class WebJobTests(WebApp app) : IClassFixture<WebApp>
{
    /// <summary>
    /// No automatic redirects, so redirect targets can be checked.
    /// </summary>
    private HttpClient Anonymous() => app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public async Task Launch_lists_databases_and_signs_in_the_dev_host_with_invoice_588()
    {
        // Storing 589 and 590 first shows that the launch run replaces host 1234's selection with
        // 588 alone.
        await app.SelectInvoicesAsync(1234, 589, 590);
        var client = Anonymous();
        Assert.Contains("<a href=\"./launch/run?db=td45\">td45</a>", await client.GetStringAsync("/launch"));

        var run = await client.GetAsync("/launch/run?db=td45");
        var location = run.Headers.Location!.OriginalString;
        // Launch answers with a relative login link holding a GUID token for td45 and the BH
        // template.
        Assert.Matches("^../login\\?token=[0-9a-f-]{36}~td45&template=tdRechnungBH$", location);

        // Turns the relative link into a root path for the test client.
        var login = await client.GetAsync(location.Replace("../", "/"));
        Assert.Equal("http://localhost/InvoiceView", login.Headers.Location!.ToString());
        var page = await client.GetStringAsync("/InvoiceView");
        Assert.Contains("href=\"rechnungen/588/pdf\"", page);
        // Exactly one PDF link, so 589 and 590 were dropped from the selection.
        Assert.Single(Regex.Matches(page, "href=\"rechnungen/\\d+/pdf\""));
    }

    [Fact]
    public async Task Login_accepts_only_known_tokens_of_the_invoice_use_case()
    {
        var client = Anonymous();
        Assert.Equal("/InvoiceView", (await app.LoginAsync(client, 1234)).Headers.Location!.AbsolutePath);

        // A missing token, a non-GUID token and unknown GUIDs, with or without a database suffix,
        // all lead to /loginerror.
        foreach (var refused in new[] { "/login", "/login?token=kein-token", $"/login?token={Guid.NewGuid()}~td45", $"/login?token={Guid.NewGuid()}" })
            Assert.Equal("/loginerror", (await client.GetAsync(refused)).Headers.Location!.AbsolutePath);
        // The refused login also ended the earlier session.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/InvoiceView")).StatusCode);

        // A token of use case 100 is refused, while the default 201 is accepted.
        Assert.Equal("/loginerror", (await app.LoginAsync(client, 1234, useCase: 100)).Headers.Location!.AbsolutePath);
        // The refused login also ends the session for the PDF endpoint.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/rechnungen/588/pdf")).StatusCode);
    }

    [Fact]
    public async Task Invoice_page_lists_the_hosts_invoices_with_actions_and_error()
    {
        var anonymous = await Anonymous().GetAsync("/InvoiceView");
        Assert.Equal("/loginerror", anonymous.Headers.Location!.AbsolutePath);

        // The error text from the query string appears on the page. The page is HTML-decoded
        // because umlauts and symbols arrive encoded.
        var page = WebUtility.HtmlDecode(await (await app.SignedInAsync(1235)).GetStringAsync("/InvoiceView?error=Kein%20Geburtsdatum"));

        // Host 1235's selection holds three invoices.
        Assert.Equal(3, Regex.Matches(page, "href=\"rechnungen/\\d+/pdf\"").Count);
        Assert.Contains("Erika Mustermann", page);
        Assert.Contains("- 220,00 €", page);
        foreach (var action in new[] { "href=\"rechnungen/pdf\" target=\"_blank\"", "action=\"rechnungen/pdf\"", "action=\"rechnungen/pdf/einzeln\"", "action=\"rechnungen/pdf/bh\"", "action=\"logout\"" })
            Assert.Contains(action, page);
        Assert.Contains("Kein Geburtsdatum", page);
    }

    [Fact]
    public async Task Preview_and_merged_download_give_one_pdf_of_the_hosts_invoices()
    {
        var client = await app.SignedInAsync(1235);

        // GET shows the merged PDF inline. The file name counts the invoices.
        var preview = await client.GetAsync("/rechnungen/pdf");
        Assert.Equal("inline; filename=\"rechnungen-3.pdf\"", preview.Content.Headers.ContentDisposition!.ToString());
        var text = Pdf.Text(await preview.Content.ReadAsByteArrayAsync());
        // Invoices appear in order 588, 589, then the credit note.
        Assert.True(text.IndexOf("R-2026-0588") < text.IndexOf("R-2026-0589") && text.IndexOf("R-2026-0589") < text.IndexOf("RECHNUNGS-GUTSCHRIFT"), text);

        // POST returns the same content as an attachment.
        var download = await client.PostAsync("/rechnungen/pdf", null);
        Assert.Equal("attachment; filename=\"rechnungen-3.pdf\"", download.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal(text, Pdf.Text(await download.Content.ReadAsByteArrayAsync()));

        var single = await (await app.SignedInAsync(1234)).GetAsync("/rechnungen/pdf");
        // A single invoice is named after its number and addressee: a last name without blanks,
        // then the first name, which here is empty.
        Assert.Equal("inline; filename=\"ReNr_R-2026-0588_AmtderLandesregierung_.pdf\"", single.Content.Headers.ContentDisposition!.ToString());
    }

    [Fact]
    public async Task Pdf_endpoints_refuse_bad_selections_with_their_text()
    {
        await app.SelectInvoicesAsync(7001);
        // An empty selection gives 400 with a JSON string message.
        var none = await (await app.SignedInAsync(7001)).GetAsync("/rechnungen/pdf");
        Assert.Equal((HttpStatusCode.BadRequest, "Keine Rechnung ausgewählt."), (none.StatusCode, await none.Content.ReadFromJsonAsync<string>()));

        // A selection of 501 ids is refused as too many.
        await app.SelectInvoicesAsync(7002, Enumerable.Range(1, 501).ToArray());
        var tooMany = await (await app.SignedInAsync(7002)).PostAsync("/rechnungen/pdf/einzeln", null);
        Assert.Equal((HttpStatusCode.BadRequest, "Zu viele Rechnungen ausgewählt."), (tooMany.StatusCode, await tooMany.Content.ReadFromJsonAsync<string>()));

        // A bare token signs in on the single database; a patient's token carries no host.
        var patientToken = Guid.NewGuid();
        // A token row with a senior and no host, inserted directly.
        await using (var connection = app.Connection())
            await connection.ExecuteAsync("INSERT INTO tblPflegerToken(Token, PflegerID, SeniorID, UseCase) VALUES (@Token, @PflegerId, @SeniorId, @UseCase)",
                new { Token = patientToken, PflegerId = 1, SeniorId = 10, UseCase = 201 });
        var patient = Anonymous();
        // Without "~database" the token signs in on the single configured database.
        await patient.GetAsync($"/login?token={patientToken}&template=tdRechnungBH");
        var noHost = await patient.GetAsync("/rechnungen/pdf");
        Assert.Equal((HttpStatusCode.BadRequest, "Nutzer nicht richtig angemeldet!"), (noHost.StatusCode, await noHost.Content.ReadFromJsonAsync<string>()));

        // A template of one blank counts as no template.
        var noTemplate = await (await app.SignedInAsync(1234, template: "%20")).PostAsync("/rechnungen/pdf", null);
        Assert.Equal((HttpStatusCode.BadRequest, "Keine Template ausgewählt!"), (noTemplate.StatusCode, await noTemplate.Content.ReadFromJsonAsync<string>()));
    }

    [Fact]
    public async Task Separate_pdfs_come_as_zip_with_one_pdf_per_invoice()
    {
        var response = await (await app.SignedInAsync(1235)).PostAsync("/rechnungen/pdf/einzeln", null);

        // One PDF per invoice, in selection order. Invoice 589's addressee adds last and first
        // name.
        Assert.Equal("attachment; filename=\"rechnungen-3.zip\"", response.Content.Headers.ContentDisposition!.ToString());
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.Equal(["ReNr_R-2026-0588_AmtderLandesregierung_.pdf", "ReNr_R-2026-0589_Mustermann_Erika.pdf", "ReNr_R-2026-0590_AmtderLandesregierung_.pdf"],
            zip.Entries.Select(e => e.FullName));
        Assert.Contains("R-2026-0589", Pdf.Text(Pdf.Read(zip.Entries[1])));

        // Names that meet, in any case, get a counter.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names compare case-insensitively. A repeat keeps its own case and gets the next counter,
        // so "r-7" becomes "r-7-2".
        Assert.Equal(["R-7.pdf", "r-7-2.pdf", "R-7-3.pdf"], new[] { "R-7", "r-7", "R-7" }.Select(name => Web.RechnungEndpoints.UniqueEntryName(used, name)));
    }

    [Fact]
    public async Task Single_pdf_by_id_or_not_found()
    {
        var client = await app.SignedInAsync(1234);

        // Fetches an invoice by id from host 1234's session, and an unknown id gives 404.
        var response = await client.GetAsync("/rechnungen/590/pdf");
        Assert.Equal("inline; filename=\"ReNr_R-2026-0590_AmtderLandesregierung_.pdf\"", response.Content.Headers.ContentDisposition!.ToString());
        Assert.Contains("RECHNUNGS-GUTSCHRIFT", Pdf.Text(await response.Content.ReadAsByteArrayAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/rechnungen/9999/pdf")).StatusCode);
    }

    [Fact]
    public async Task Bh_export_zips_csv_cover_sheet_and_invoice_per_invoice()
    {
        // One invoice yields three entries in the ZIP root: CSV, cover sheet and invoice PDF.
        var single = await (await app.SignedInAsync(1234)).PostAsync("/rechnungen/pdf/bh", null);
        Assert.Equal("attachment; filename=\"TelbezoBHExport-R-2026-0588.zip\"", single.Content.Headers.ContentDisposition!.ToString());
        using (var zip = new ZipArchive(await single.Content.ReadAsStreamAsync()))
        {
            const string name = "ReNr_R-2026-0588_AmtderLandesregierung_";
            Assert.Equal([name + "BH.csv", name + "Deckblatt.pdf", name + ".pdf"], zip.Entries.Select(e => e.FullName));
            Assert.StartsWith("RechnungsNr;LeistungsID;", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
            Assert.Contains("Rechnungsnummer: R-2026-0588", Pdf.Text(Pdf.Read(zip.Entries[1])));
        }

        // With two invoices, each invoice's three files go into a folder named after that invoice:
        // six entries, the second invoice's cover sheet fifth.
        await app.SelectInvoicesAsync(7003, 588, 590);
        var several = await (await app.SignedInAsync(7003)).PostAsync("/rechnungen/pdf/bh", null);
        using (var zip = new ZipArchive(await several.Content.ReadAsStreamAsync()))
        {
            Assert.Equal(6, zip.Entries.Count);
            Assert.Equal("ReNr_R-2026-0590_AmtderLandesregierung_/ReNr_R-2026-0590_AmtderLandesregierung_Deckblatt.pdf", zip.Entries[4].FullName);
        }
    }

    [Fact]
    public async Task Bh_export_data_faults_return_to_the_page_with_the_message()
    {
        var client = await app.SignedInAsync(1236);
        // The Referer header sets the page the fault redirect returns to.
        var request = new HttpRequestMessage(HttpMethod.Post, "/rechnungen/pdf/bh") { Headers = { Referrer = new Uri("http://localhost/InvoiceView") } };

        var response = await client.SendAsync(request);

        // The message comes back unescaped in the error query.
        Assert.Equal(("/InvoiceView", "?error=Für Ortner Franz, 30.06.1950 ist keine BH-Leistungs-ID hinterlegt!"),
            (response.Headers.Location!.AbsolutePath, Uri.UnescapeDataString(response.Headers.Location.Query)));
        Assert.Contains("Für Ortner Franz, 30.06.1950 ist keine BH-Leistungs-ID hinterlegt!", WebUtility.HtmlDecode(await client.GetStringAsync(response.Headers.Location)));
    }

    [Fact]
    public async Task Logout_ends_the_session()
    {
        var client = await app.SignedInAsync(1234);

        var logout = await client.PostAsync("/logout", null);

        // Logout redirects relatively to the error page.
        Assert.Equal("./loginerror", logout.Headers.Location!.OriginalString);
        Assert.Equal("/loginerror", (await client.GetAsync("/rechnungen/pdf")).Headers.Location!.AbsolutePath);
        Assert.Contains("Die Anmeldung ist fehlgeschlagen oder die Sitzung wurde beendet.", WebUtility.HtmlDecode(await client.GetStringAsync("/loginerror")));
    }

    [Fact]
    public async Task Theme_switch_is_wired_to_local_storage()
    {
        var client = await app.SignedInAsync(1234);
        var page = await client.GetStringAsync("/InvoiceView");

        Assert.Contains("localStorage.getItem(\"theme\")", page);
        Assert.Contains("class=\"theme-switch\"", page);
        // Finds the layout script's path in the page to check that it stores the chosen theme.
        var script = Regex.Match(page, "<script defer src=\"([^\"]*MainLayout[^\"]*)\"").Groups[1].Value;
        Assert.Contains("localStorage.setItem(\"theme\", theme)", await client.GetStringAsync("/" + script));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/css/site.css")).StatusCode);
    }
}
