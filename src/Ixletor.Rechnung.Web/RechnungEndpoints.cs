/*
 * Serves invoice PDFs and export ZIPs to signed-in users, plus a logout route and, in development
 * only, a launch page. The batch handlers share one flow. They read the database, host id and
 * template from the user's claims, resolve the host's invoice ids and reject more than MaxIds.
 * They then load the models through InvoiceService and render the output into memory. The
 * Content-Disposition header picks inline display or download. The development routes seed a
 * host-to-invoice row, create a login token with a stored procedure and redirect to the login with
 * it.
 */
using System.Diagnostics;
using System.IO.Compression;
using Dapper;
using FluentValidation;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Data.SqlClient;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Klient.Reporting;
using Ixletor.Rechnung.Web.Auth;
using Ixletor.Rechnung.Web.Reporting;

namespace Ixletor.Rechnung.Web;

internal static class RechnungEndpoints {
  /// <summary>
  /// The limit is checked against the resolved id count before duplicates are removed, so 501 ids
  /// that collapse to 3 distinct ones are still rejected.
  /// </summary>
  private const int MaxIds = 500; // hart gedeckelt
  private const int DevHostId = 1234;

  /// <summary>
  /// Returns the same builder so calls can be chained. The environment only decides whether the
  /// launch routes are mapped at all.
  /// </summary>
  public static IEndpointRouteBuilder MapEndpoints(this IEndpointRouteBuilder app,
    IWebHostEnvironment env) {
    RouteGroupBuilder rechnungen = app.MapGroup("/rechnungen")
      .RequireAuthorization();
    rechnungen.MapGet("/{id:int}/pdf", SinglePdf);
    rechnungen.MapGet("/pdf", MergedPdfInline);
    rechnungen.MapPost("/pdf", MergedPdf);
    rechnungen.MapPost("/pdf/einzeln", SeparatePdfs);
    rechnungen.MapPost("/pdf/bh", BhZip);

    // The Delegate cast selects the MapPost overload that binds parameters and executes the
    // returned IResult.
    app.MapPost("/logout", (Delegate)Logout)
      .RequireAuthorization();

    // The launch routes carry no RequireAuthorization, unlike the /rechnungen group and /logout.
    if (env.IsDevelopment()) {
      app.MapGet("/launch", LaunchPage);
      app.MapGet("/launch/run", LaunchRun);
    }

    return app;
  }

  /// <summary>
  /// Throws instead of returning null, so callers never see a missing database name. In BhZip it is
  /// called before the try block, so the redirect handling does not cover it.
  /// </summary>
  private static string Database(HttpContext context)
    => context.User.FindFirst(TdClaimTypes.Db)?.Value
       ?? throw new InvalidOperationException(
         "Kein 'db'-Claim - RequireAuthorization haette das schon verhindern muessen.");

  /// <summary>
  /// Throws only when the claim is absent. An empty or blank value passes through, which is why the
  /// batch handlers still check IsNullOrWhiteSpace.
  /// </summary>
  private static string Template(HttpContext context)
    => context.User.FindFirst(TdClaimTypes.Template)?.Value
       ?? throw new InvalidOperationException("Kein Template Claim");

  /// <summary>
  /// The invoice id comes from the int route constraint, and the HostId claim is not consulted. The
  /// file name is taken from the first loaded model.
  /// </summary>
  private static async Task<IResult> SinglePdf(int id, HttpContext context,
    InvoiceService invoices, ILogger<Program> logger, CancellationToken ct) {
    // The start timestamp feeds the duration in milliseconds that is logged on success.
    long start = Stopwatch.GetTimestamp();
    string database = Database(context);
    string template = Template(context);
    logger.LogDebug("Einzel-PDF angefordert (InvoiceId {InvoiceId}, Template {Template}, Database {Database})",
      id, template, database);
    var models = await invoices.LoadAsync([id], template, database, ct);
    // An empty result means no invoice with that id could be loaded for this template and
    // database, which becomes 404 rather than 400.
    if (models.Count == 0) {
      logger.LogWarning("Einzel-PDF: Rechnung nicht gefunden (InvoiceId {InvoiceId}, Template {Template}, Database {Database})",
        id, template, database);
      return Results.NotFound();
    }
    byte[] pdf = invoices.Pdf(models, template, database);
    logger.LogInformation("Einzel-PDF geliefert (InvoiceId {InvoiceId}, {Groesse} Byte, {Dauer} ms, Template {Template}, Database {Database})",
      id, pdf.Length, Stopwatch.GetElapsedTime(start).TotalMilliseconds, template, database);
    // "inline" lets the browser display the PDF instead of saving it.
    context.Response.Headers.ContentDisposition =
      $"inline; filename=\"{InvoiceService.PdfFileName(models[0])}.pdf\"";
    return Results.File(pdf, "application/pdf");
  }

  // Vorschau: PDF wird inline im Browser angezeigt
  private static async Task<IResult> MergedPdfInline(HttpContext context, InvoiceService invoices,
    HostInvoiceIdsResolver hostIds, ILogger<Program> logger, CancellationToken ct) {
    long start = Stopwatch.GetTimestamp();
    string database = Database(context);
    int hostId = 0;
    // TryParse returns false for a missing claim (null) as well as for non-numeric text, so both
    // cases end with 400 before any database access.
    if (!int.TryParse(context.User.FindFirst(TdClaimTypes.HostId)?.Value, out hostId)) {
      logger.LogWarning("Vorschau-PDF abgebrochen: HostId-Claim fehlt oder ist ungueltig (Database {Database})",
        database);
      return Results.BadRequest("Nutzer nicht richtig angemeldet!");
    }
    logger.LogDebug("Vorschau-PDF angefordert (HostId {HostId}, Database {Database})", hostId, database);
    // The resolver returns the invoice ids for this host in this database. Their count is compared
    // with MaxIds before Distinct runs.
    int[] idsInt = await hostIds.ResolveAsync(hostId, database, ct);

    if (idsInt.Length > MaxIds) {
      logger.LogWarning("Vorschau-PDF abgebrochen: {Anzahl} Rechnungen ueberschreiten das Limit von {MaxIds} (HostId {HostId}, Database {Database})",
        idsInt.Length, MaxIds, hostId, database);
      return Results.BadRequest("Zu viele Rechnungen ausgewählt.");
    }

    string template = Template(context);
    if (string.IsNullOrWhiteSpace(template)) {
      logger.LogWarning("Vorschau-PDF abgebrochen: kein Template im Claim (HostId {HostId}, Database {Database})",
        hostId, database);
      return Results.BadRequest("Keine Template ausgewählt!");
    }
    // Duplicates are removed and spread into a new collection, so each invoice is loaded and
    // rendered once.
    var models = await invoices.LoadAsync([.. idsInt.Distinct()], template, database, ct);
    if (models.Count == 0) {
      logger.LogWarning("Vorschau-PDF abgebrochen: keine Rechnung geladen (HostId {HostId}, Template {Template}, Database {Database})",
        hostId, template, database);
      return Results.BadRequest("Keine Rechnung ausgewählt.");
    }

    byte[] pdf = invoices.Pdf(models, template, database);
    logger.LogInformation("Vorschau-PDF geliefert: {Anzahl} Rechnung(en), {Groesse} Byte, {Dauer} ms (HostId {HostId}, Template {Template}, Database {Database})",
      models.Count, pdf.Length, Stopwatch.GetElapsedTime(start).TotalMilliseconds, hostId, template, database);
    // With one model the invoice's own file name is used; with three models the name becomes
    // "rechnungen-3.pdf".
    string name = models.Count == 1
      ? InvoiceService.PdfFileName(models[0])
      : $"rechnungen-{models.Count}";
    context.Response.Headers.ContentDisposition = $"inline; filename=\"{name}.pdf\"";
    return Results.File(pdf, "application/pdf");
  }

  // Download: Sammel-PDF als Anhang
  private static async Task<IResult> MergedPdf(HttpContext context, InvoiceService invoices,
    HostInvoiceIdsResolver hostIds, ILogger<Program> logger, CancellationToken ct) {
    long start = Stopwatch.GetTimestamp();
    string database = Database(context);
    int hostId = 0;
    // Same claim checks and limits as the preview; only the disposition at the end differs.
    if (!int.TryParse(context.User.FindFirst(TdClaimTypes.HostId)?.Value, out hostId)) {
      logger.LogWarning("Sammel-PDF abgebrochen: HostId-Claim fehlt oder ist ungueltig (Database {Database})",
        database);
      return Results.BadRequest("Nutzer nicht richtig angemeldet!");
    }
    logger.LogDebug("Sammel-PDF angefordert (HostId {HostId}, Database {Database})", hostId, database);
    int[] idsInt = await hostIds.ResolveAsync(hostId, database, ct);

    if (idsInt.Length > MaxIds) {
      logger.LogWarning("Sammel-PDF abgebrochen: {Anzahl} Rechnungen ueberschreiten das Limit von {MaxIds} (HostId {HostId}, Database {Database})",
        idsInt.Length, MaxIds, hostId, database);
      return Results.BadRequest("Zu viele Rechnungen ausgewählt.");
    }

    string template = Template(context);
    if (string.IsNullOrWhiteSpace(template)) {
      logger.LogWarning("Sammel-PDF abgebrochen: kein Template im Claim (HostId {HostId}, Database {Database})",
        hostId, database);
      return Results.BadRequest("Keine Template ausgewählt!");
    }
    var models = await invoices.LoadAsync([.. idsInt.Distinct()], template, database, ct);
    if (models.Count == 0) {
      logger.LogWarning("Sammel-PDF abgebrochen: keine Rechnung geladen (HostId {HostId}, Template {Template}, Database {Database})",
        hostId, template, database);
      return Results.BadRequest("Keine Rechnung ausgewählt.");
    }

    byte[] pdf = invoices.Pdf(models, template, database);
    logger.LogInformation("Sammel-PDF geliefert: {Anzahl} Rechnung(en), {Groesse} Byte, {Dauer} ms (HostId {HostId}, Template {Template}, Database {Database})",
      models.Count, pdf.Length, Stopwatch.GetElapsedTime(start).TotalMilliseconds, hostId, template, database);
    string name = models.Count == 1
      ? InvoiceService.PdfFileName(models[0])
      : $"rechnungen-{models.Count}";
    // "attachment" makes the browser save the merged PDF instead of displaying it.
    context.Response.Headers.ContentDisposition = $"attachment; filename=\"{name}.pdf\"";
    return Results.File(pdf, "application/pdf");
  }

  // Download: eine PDF pro Rechnung, verpackt als ZIP. Root-Eintraege, kein umgebender Ordner.
  private static async Task<IResult> SeparatePdfs(HttpContext context, InvoiceService invoices,
    HostInvoiceIdsResolver hostIds, ILogger<Program> logger, CancellationToken ct) {
    long start = Stopwatch.GetTimestamp();
    string database = Database(context);
    int hostId = 0;
    // The checks match MergedPdf, but each invoice becomes its own ZIP entry.
    if (!int.TryParse(context.User.FindFirst(TdClaimTypes.HostId)?.Value, out hostId)) {
      logger.LogWarning("Einzel-PDF-ZIP abgebrochen: HostId-Claim fehlt oder ist ungueltig (Database {Database})",
        database);
      return Results.BadRequest("Nutzer nicht richtig angemeldet!");
    }
    logger.LogDebug("Einzel-PDF-ZIP angefordert (HostId {HostId}, Database {Database})", hostId, database);
    int[] idsInt = await hostIds.ResolveAsync(hostId, database, ct);

    if (idsInt.Length > MaxIds) {
      logger.LogWarning("Einzel-PDF-ZIP abgebrochen: {Anzahl} Rechnungen ueberschreiten das Limit von {MaxIds} (HostId {HostId}, Database {Database})",
        idsInt.Length, MaxIds, hostId, database);
      return Results.BadRequest("Zu viele Rechnungen ausgewählt.");
    }

    string template = Template(context);
    if (string.IsNullOrWhiteSpace(template)) {
      logger.LogWarning("Einzel-PDF-ZIP abgebrochen: kein Template im Claim (HostId {HostId}, Database {Database})",
        hostId, database);
      return Results.BadRequest("Keine Template ausgewählt!");
    }
    var models = await invoices.LoadAsync([.. idsInt.Distinct()], template, database, ct);
    if (models.Count == 0) {
      logger.LogWarning("Einzel-PDF-ZIP abgebrochen: keine Rechnung geladen (HostId {HostId}, Template {Template}, Database {Database})",
        hostId, template, database);
      return Results.BadRequest("Keine Rechnung ausgewählt.");
    }

    // The stream is handed to Results.File and so is not disposed here. leaveOpen lets disposing
    // the archive write the ZIP directory without closing it.
    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true)) {
      // The case-insensitive set means two models whose file name is "A" produce "A.pdf" and
      // "A-2.pdf", and names that differ only by case also get a suffix.
      var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var model in models) {
        string entryName = UniqueEntryName(used, InvoiceService.PdfFileName(model));
        logger.LogDebug("ZIP-Eintrag {Eintrag} wird geschrieben (InvoiceId {InvoiceId})",
          entryName, model.InvoiceId);
        var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);
        // A ZipArchive in Create mode allows only one open entry at a time. Disposing this stream
        // at the end of each iteration lets the next CreateEntry succeed.
        await using Stream target = entry.Open();
        invoices.Pdf(new[] { model }, template, target, database);
      }
    }
    // Rewinds after writing so the file result streams the archive from its first byte.
    zip.Position = 0;
    logger.LogInformation("Einzel-PDF-ZIP geliefert: {Anzahl} Rechnung(en), {Groesse} Byte, {Dauer} ms (HostId {HostId}, Template {Template}, Database {Database})",
      models.Count, zip.Length, Stopwatch.GetElapsedTime(start).TotalMilliseconds, hostId, template, database);

    context.Response.Headers.ContentDisposition = $"attachment; filename=\"rechnungen-{models.Count}.zip\"";
    // Range processing is disabled, so the archive is always sent whole.
    return Results.File(zip, "application/zip", enableRangeProcessing: false);
  }

  // Download: je Rechnung CSV+Deckblatt+Rechnung-PDF; bei mehreren Rechnungen ZIP mit Unterordner
  // pro Rechnung (alle Dateien unter <Dateiname>/), bei einer einzelnen Rechnung ohne Unterordner
  // als direkter ZIP-Download (Root-Eintraege)
  private static async Task<IResult> BhZip(HttpContext context, InvoiceService invoices,
    HostInvoiceIdsResolver hostIds, BhCsvCreator csvCreator,
    ILogger<Program> logger, CancellationToken ct) {
    long start = Stopwatch.GetTimestamp();
    string database = Database(context);
    int hostId = 0;
    if (!int.TryParse(context.User.FindFirst(TdClaimTypes.HostId)?.Value, out hostId)) {
      logger.LogWarning("BH-Zip-Export abgebrochen: HostId-Claim fehlt oder ist ungueltig (Database {Database})",
        database);
      return Results.BadRequest("Nutzer nicht richtig angemeldet!");
    }
    logger.LogDebug("BH-Zip-Export angefordert (HostId {HostId}, Database {Database})", hostId, database);

    // Everything from id resolution to the response sits inside the try. A missing template claim
    // therefore reaches the general catch and redirects instead of failing the request.
    try {
      int[] idsInt = await hostIds.ResolveAsync(hostId, database, ct);

      if (idsInt.Length > MaxIds) {
        logger.LogWarning("BH-Zip-Export abgebrochen: {Anzahl} Rechnungen ueberschreiten das Limit von {MaxIds} (HostId {HostId}, Database {Database})",
          idsInt.Length, MaxIds, hostId, database);
        return Results.BadRequest("Zu viele Rechnungen ausgewählt.");
      }

      string template = Template(context);
      if (string.IsNullOrWhiteSpace(template)) {
        logger.LogWarning("BH-Zip-Export abgebrochen: kein Template im Claim (HostId {HostId}, Database {Database})",
          hostId, database);
        return Results.BadRequest("Keine Template ausgewählt!");
      }
      var models = await invoices.LoadAsync([.. idsInt.Distinct()], template, database, ct);
      if (models.Count == 0) {
        logger.LogWarning("BH-Zip-Export abgebrochen: keine Rechnung geladen (HostId {HostId}, Template {Template}, Database {Database})",
          hostId, template, database);
        return Results.BadRequest("Keine Rechnung ausgewählt.");
      }

      // Decides both the folder layout inside the ZIP and the download name.
      bool singleInvoice = models.Count == 1;
      var zip = new MemoryStream();
      using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true)) {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var model in models) {
          // An empty suffix leaves the name without an extension, so it can serve as a folder name
          // and as a file prefix. Collision numbering still applies, for example "A" then "A-2".
          string entryName = UniqueEntryName(used, InvoiceService.PdfFileName(model), suffix: "");
          // For entry name "A" with several invoices the files become "A/ABH.csv",
          // "A/ADeckblatt.pdf" and "A/A.pdf". With a single invoice they are "ABH.csv",
          // "ADeckblatt.pdf" and "A.pdf" at the root.
          string prefix = singleInvoice ? entryName : entryName + "/" + entryName;

          // BH (CSV)
          logger.LogDebug("BH-Zip-Eintraege {Praefix} (CSV, Deckblatt, PDF) werden geschrieben (InvoiceId {InvoiceId})",
            prefix, model.InvoiceId);
          var csvEntry = archive.CreateEntry(prefix + "BH.csv", CompressionLevel.Fastest);
          // The block-scoped dispose closes the CSV entry before the cover-sheet entry is created,
          // which the one-open-entry rule requires.
          await using (var csvTarget = csvEntry.Open()) {
            await csvCreator.GenerateCsv((int)model.InvoiceId, database, csvTarget, ct);
          }

          // BH (Deckblatt)
          var deckblattEntry = archive.CreateEntry(prefix + "Deckblatt.pdf", CompressionLevel.Fastest);
          // Closed before the invoice PDF entry is opened, for the same reason.
          await using (var deckblattTarget = deckblattEntry.Open()) {
            await csvCreator.GenerateDeckblattPdf((int)model.InvoiceId, database, deckblattTarget, ct);
          }

          // BH (Rechnung-PDF)
          var pdfEntry = archive.CreateEntry(prefix + ".pdf", CompressionLevel.Fastest);
          // This stream stays open until the end of the loop iteration, so it is closed before the
          // next invoice's CSV entry is created.
          await using Stream pdfTarget = pdfEntry.Open();
          invoices.Pdf(new[] { model }, template, pdfTarget, database);
        }
      }
      zip.Position = 0;
      logger.LogDebug("BH-Zip-Export geliefert: {Anzahl} Rechnung(en), {Groesse} Byte, {Dauer} ms (HostId {HostId}, Template {Template}, Database {Database})",
        models.Count, zip.Length, Stopwatch.GetElapsedTime(start).TotalMilliseconds, hostId, template, database);

      // A single export is named after its invoice number; a combined export after the server's
      // local date, e.g. "TelbezoBHRechnungExport-2024-03-05".
      string name = singleInvoice
        ? "TelbezoBHExport-" + models[0].InvoiceNumber
        : $"TelbezoBHRechnungExport-{DateTime.Now:yyyy-MM-dd}";

      context.Response.Headers.ContentDisposition = $"attachment; filename=\"{name}.zip\"";
      return Results.File(zip, "application/zip", enableRangeProcessing: false);
    } catch (FormatException e) {
      return ErrorRedirect(context, e.Message);
    } catch (ValidationException e) {
      // All validation messages are joined into one newline-separated error string.
      return ErrorRedirect(context, string.Join("\n", e.Errors.Select(e => e.ErrorMessage)));
    } catch (Exception e) {
      // Only unexpected exceptions are logged before redirecting with their message.
      logger.LogError(e, "BH-Zip-Export fehlgeschlagen (HostId {HostId}, Database {Database})",
        hostId, database);
      return ErrorRedirect(context, e.Message);
    }
  }

  /// <summary>
  /// Sends the user back to the referring page with the message in an "error" query parameter.
  /// Without a Referer header it falls back to a relative path.
  /// </summary>
  private static IResult ErrorRedirect(HttpContext context, string message) {
    string url = context.Request.Headers.Referer.FirstOrDefault() ?? "../../InvoiceView";
    // A URL that already has a query gets "&". For example, "/x?a=1" becomes "/x?a=1&error=..."
    // and "/x" becomes "/x?error=...".
    string sep = url.Contains('?') ? "&" : "?";
    // EscapeDataString percent-encodes the message, so spaces, newlines and "&" cannot break the
    // query string.
    return Results.Redirect(url + sep + "error=" + Uri.EscapeDataString(message));
  }

  // Haengt bei Namenskollision "-2", "-3", ... an.
  internal static string UniqueEntryName(HashSet<string> used, string baseName, string suffix = ".pdf") {
    string entryName = baseName + suffix;
    int n = 2;
    while (!used.Add(entryName))
      entryName = $"{baseName}-{n++}{suffix}";
    return entryName;
  }

  /// <summary>
  /// Signs out of the default authentication scheme before redirecting, so the redirect is sent
  /// without the user's session.
  /// </summary>
  private static async Task<IResult> Logout(HttpContext context) {
    await context.SignOutAsync();
    return Results.Redirect("./loginerror");
  }

  /// <summary>
  /// Renders one link per configured connection-string key, with the key escaped in the query value
  /// of each link.
  /// </summary>
  private static IResult LaunchPage(TdSettings settings) {
    string body = string.Join("\n", settings.ConnectionStrings.Keys.Select(db =>
      $"<a href=\"./launch/run?db={Uri.EscapeDataString(db)}\">{db}</a>"));
    // The double-dollar raw string keeps single braces literal, and only {{body}} is interpolated.
    return Results.Content($$"""
      <!doctype html>
      <html>
      <body>
      <h1>Dev-Login</h1>
      {{body}}
      </body>
      </html>
      """, "text/html");
  }

  /// <summary>
  /// The db value comes from the query string and selects the connection string. The first
  /// statement deletes any rows for DevHostId and inserts exactly one row with a fixed invoice id.
  /// </summary>
  private static async Task<IResult> LaunchRun(string db, TdSettings settings) {
    await using var connection = new SqlConnection(settings.GetConnectionString(db));
    await connection.OpenAsync();
    await connection.ExecuteAsync(@"
      DELETE FROM htblRechnungID WHERE TaskID = @HostId;
      INSERT INTO htblRechnungID(RechnungID, TaskID) VALUES (@InvoiceId, @HostId);",
      new { HostId = DevHostId, InvoiceId = 588 });

    // Only one use case is defined, so index 0 always selects it.
    var useCases = new[] {
      (useCase: (int)TdUseCases.Rechnung, template: "tdRechnungBH")
    };
    var useCase = useCases[0];

    await using var command = new SqlCommand("dbo.proctblPflegerTokenCreate", connection) {
      CommandType = System.Data.CommandType.StoredProcedure
    };
    command.Parameters.Add(new SqlParameter("@UseCase", System.Data.SqlDbType.Int) { Value = useCase.useCase });
    command.Parameters.Add(new SqlParameter("@HostId", System.Data.SqlDbType.Int) { Value = DevHostId });
    // The token is an output parameter and can only be read after ExecuteNonQueryAsync has run.
    command.Parameters.Add(new SqlParameter("@Token", System.Data.SqlDbType.UniqueIdentifier) { Direction = System.Data.ParameterDirection.Output });
    await command.ExecuteNonQueryAsync();

    // Token and database travel together as one "token~db" query value, and the template is passed
    // separately.
    return Results.Redirect($"../login?token={command.Parameters["@Token"].Value}~{db}&template={useCase.template}");
  }
}
