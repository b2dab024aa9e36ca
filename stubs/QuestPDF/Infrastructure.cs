// Stand-in for QuestPDF (not served here): settings, document interfaces, units, styles and helpers,
// written for this project from the calls it makes.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        // GeneratePdf refuses to run while this is unset, like the library it stands in for.
        public static LicenseType? License { get; set; }

        public static bool UseSystemFonts { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    public enum Unit
    {
        Point,
        Centimetre
    }

    public enum PDFA_Conformance
    {
        None,
        PDFA_3A
    }

    public sealed class DocumentMetadata
    {
        public string? Language { get; set; }
        public string? Title { get; set; }
    }

    public sealed class DocumentSettings
    {
        public PDFA_Conformance PDFA_Conformance { get; set; } = PDFA_Conformance.None;
    }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);

        DocumentMetadata GetMetadata() => new();

        DocumentSettings GetSettings() => new();
    }

    public interface IContainer
    {
    }

    public interface ITableCellContainer : IContainer
    {
    }

    // Unset parts fall back to the page's default style when the text is laid out.
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal string? Color { get; init; }
        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal bool? Bold { get; init; }

        public TextStyle FontColor(string color) => this with { Color = color };

        public TextStyle FontSize(float size) => this with { Size = size };

        public TextStyle FontFamily(string family) => this with { Family = family };

        internal TextStyle Over(TextStyle top) => new()
        {
            Color = top.Color ?? Color ?? "#000000",
            Size = top.Size ?? Size ?? 12,
            Family = top.Family ?? Family,
            Bold = top.Bold ?? Bold ?? false
        };
    }

    internal static class UnitExtensions
    {
        internal static float ToPoints(this Unit unit, float value) => unit == Unit.Centimetre ? value * 72f / 2.54f : value;
    }
}

namespace QuestPDF.Elements
{
    using QuestPDF.Layout;

    public abstract class Element
    {
        // Natural width of the content, without wrapping.
        internal abstract float Measure(LayoutContext context);

        internal abstract List<Slice> Layout(LayoutContext context, float x, float width);
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public const string Black = "#000000";
    }
}
