using QuestPDF.Infrastructure;

namespace Ixletor.Rechnung.Rendering;

/// <summary>
/// One-time configuration of the QuestPDF runtime for this assembly. Invoke once at startup
/// before generating any PDFs.
/// </summary>
public static class QuestPdfLicense
{
	/// <summary>
	/// Marks the assembly as using the QuestPDF Community license and enables system font
	/// discovery so that fonts referenced by name in stylesheets resolve correctly; a family
	/// that the host lacks is replaced by an available font instead of stopping generation.
	/// </summary>
	public static void Apply()
	{
		QuestPDF.Settings.License = LicenseType.Community;

		// InvoiceDoc's default style names Arial, which is then looked up among the host's
		// installed fonts.
		QuestPDF.Settings.UseSystemFonts = true;
		QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
	}
}
