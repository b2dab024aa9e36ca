using System.IO.Compression;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Ixletor.Rechnung.InvoiceModels;
using Ixletor.Rechnung.Provider;
using Ixletor.Rechnung.Rendering;
using Ixletor.Rechnung.Web.Data.DbModels;
using Ixletor.Rechnung.Web.Reporting;
using Ixletor.Rechnung.Web.Services;

namespace Ixletor.Rechnung.Web;

/// <summary>
/// Erstellt die Rechnungsausgabe für die übergebene Datenbank.
/// Abschnitt Laden assembliert die Rohdaten der ausgewählten Rechnungen zu Rechnungsmodellen,
/// Abschnitt pdf erstellen verteilt sie auf PDF-Dokumente, die gerendert und bei mehreren Rechnungen
/// im Speicher zusammengeführt zurückgegeben werden.
/// </summary>
public sealed class InvoiceService(IInvoiceRepository repository, IInvoiceProvider provider, TdSettings settings, ILogger<InvoiceService> logger)
{
    #region Laden
    /// <summary>
    /// Lädt die ausgewählten Rechnungen der übergebenen Datenbank anhand der übergebenen Ids
    /// und assembliert sie in Rechnungsmodelle.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReportModel>> LoadAsync(IReadOnlyCollection<int> invoiceIds, string template, string database, CancellationToken ct = default)
    {
        // An empty selection returns early without querying the repository or resolving the
        // invoice type.
        if (invoiceIds.Count == 0)
        {
            logger.LogWarning("LoadAsync ohne Rechnungs-IDs aufgerufen (Template {Template}, Database {Database})",
                template, database);
            return Array.Empty<InvoiceReportModel>();
        }

        logger.LogDebug("{Anzahl} Rechnung(en) werden geladen (Template {Template}, Database {Database})",
            invoiceIds.Count, template, database);

        var invoiceType = provider.GetInvoiceType(settings.GetTenantId(database), template);
        logger.LogDebug("Rechnungstyp {InvoiceType} fuer Template {Template} aufgeloest", invoiceType, template);

        var assembler = new InvoiceAssembler();
        var rawData = await repository.LoadAsync(invoiceIds, database, ct);
        var model = assembler.Build(rawData, invoiceType);

        // Missing invoices are only logged, not raised, so callers can receive fewer models than
        // ids.
        if (model.Count != invoiceIds.Count)
        {
            logger.LogWarning("{Angefordert} Rechnung(en) angefordert, aber nur {Erstellt} Modell(e) erstellt (Template {Template}, Database {Database})",
                invoiceIds.Count, model.Count, template, database);
        }

        return model;
    }
    #endregion

    #region pdf erstellen
    /// <summary>
    /// Rendert die gegebenen Rechnungsmodelle als PDF-Bytefolge; bei mehreren Rechnungen werden die Dokumente
    /// im Speicher zusammengeführt.
    /// </summary>
    public byte[] Pdf(IReadOnlyList<InvoiceReportModel> models, string template, string database)
    {
        // The measured time includes resolving the documents as well as rendering them.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var docs = GetInvoiceDocs(models, template, database);

        // A single document is rendered directly; merging happens only for several documents.
        var bytes = docs.Count == 1
            ? docs.First().GeneratePdf()
            : Document.Merge(docs).GeneratePdf();

        logger.LogDebug("{Anzahl} Rechnung(en) in {Groesse} Byte PDF gerendert in {Dauer} ms (Template {Template}, Zusammengefuehrt {Zusammengefuehrt})",
            docs.Count, bytes.Length, stopwatch.Elapsed.TotalMilliseconds, template, docs.Count > 1);
        return bytes;
    }

    /// <summary>
    /// Rendert die gegebenen Rechnungsmodelle direkt als PDF in den übergebenen Ziel-Stream; bei mehreren
    /// Rechnungen werden die Dokumente im Speicher zusammengeführt.
    /// </summary>
    public void Pdf(IReadOnlyList<InvoiceReportModel> models, string template, Stream target, string database)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var docs = GetInvoiceDocs(models, template, database);

        if (docs.Count == 1)
        {
            docs.First().GeneratePdf(target);
        }
        else
        {
            Document.Merge(docs).GeneratePdf(target);
        }

        logger.LogDebug("{Anzahl} Rechnung(en) in einen Stream gerendert in {Dauer} ms (Template {Template}, Zusammengefuehrt {Zusammengefuehrt})",
            docs.Count, stopwatch.Elapsed.TotalMilliseconds, template, docs.Count > 1);
    }

    private List<IDocument> GetInvoiceDocs(IReadOnlyList<InvoiceReportModel> models, string template, string database)
    {
        var tenantId = settings.GetTenantId(database);
        var docs = new List<IDocument>();
        // One document per model, in model order, so a merged PDF keeps the input order.
        foreach (var model in models)
        {
            var doc = provider.GetInvoiceClass(tenantId, template, model);
            docs.Add(doc);
        }
        logger.LogDebug("{Anzahl} Rechnungsdokument(e) fuer Mandant {TenantId} und Template {Template} aufgeloest",
            docs.Count, tenantId, template);

        return docs;
    }

    /// <summary>
    /// Reduziert eine Rechnungsnummer auf Zeichen, die sicher als Dateinamenteil genutzt werden können.
    /// </summary>
    public static string FileName(string invoiceNumber)
    {
        // Only ASCII letters, digits, '-' and '_' survive, so umlauts, spaces, dots and path
        // separators are dropped. For example, "RE 12/7" becomes "RE127".
        var sanitized = new string(
            invoiceNumber.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());

        // Falls back to a fixed name when nothing is left. Through PdfFileName this never happens,
        // because the joining underscores always remain.
        return sanitized.Length == 0 ? "rechnung" : sanitized;
    }

    /// <summary>
    /// Liefert den PDF-Dateinamen einer Rechnung.
    /// </summary>
    public static string PdfFileName(InvoiceReportModel model)
    {
        // An empty invoice number is replaced by the invoice id, so invoices without a number
        // still get distinct file names.
        var invoiceNumber = string.IsNullOrEmpty(model.InvoiceNumber) ? $"leer_{model.InvoiceId}" : model.InvoiceNumber;
        // A null address leaves empty name parts. For example, number "A-1" gives "A-1__".
        string nameString = $"{invoiceNumber}_{model.Address?.LastName}_{model.Address?.FirstName}";
        // For example, "A-1", "Müller", "Jan" yields "ReNr_A-1_Mller_Jan".
        return $"ReNr_{FileName(nameString)}";
    }

    #endregion
}
