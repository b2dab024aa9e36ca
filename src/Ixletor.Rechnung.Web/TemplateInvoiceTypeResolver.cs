/*
 * Maps a template file name to an invoice type. Only the exact name tdRechnungBH.xsl gives
 * Nachrechnung, and any other name gives Rechnung.
 */
using Ixletor.Rechnung.InvoiceModels;

namespace Ixletor.Rechnung.Web;

internal static class TemplateInvoiceTypeResolver
{
    public static InvoiceType Resolve(string template)
    {
        if (template == "tdRechnungBH.xsl")
        {
            return InvoiceType.Nachrechnung;
        }

        return InvoiceType.Rechnung;
    }
}
