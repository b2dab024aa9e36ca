// Stand-in for QuestPDF (not served here): pages the laid-out slices and writes them through
// PdfPig's PdfDocumentBuilder with embedded TrueType fonts, written for this project.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Layout;

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = new();
    public int Group;

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor { Group = Group };
        handler(page);
        Pages.Add(page);
    }
}

// Fonts are looked up by family among the system fonts (fc-match), with DejaVu Sans where a family
// is missing or not a TrueType file. Widths are measured on the first page before anything is drawn.
internal sealed class Fonts(PdfDocumentBuilder output, PdfPageBuilder ruler)
{
    private const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    private const string DejaVuBold = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";
    private static readonly ConcurrentDictionary<(string?, bool), string> Paths = new();

    private readonly Dictionary<string, Face> faces = new();

    private sealed record Face(PdfDocumentBuilder.AddedFont Font, Dictionary<char, float?> Widths);

    public PdfDocumentBuilder.AddedFont For(TextStyle style) => Get(style).Font;

    // Characters the font lacks become '?', as PdfPig cannot write them.
    public string Clean(TextStyle style, string text)
    {
        var face = Get(style);
        return string.Concat(text.Replace("\r", "").Replace('\t', ' ').Select(ch => ch == '\n' || Advance(face, ch) != null ? ch : '?'));
    }

    public float Width(TextStyle style, string text)
    {
        var face = Get(style);
        return text.Sum(ch => Advance(face, ch) ?? 0) * style.Size!.Value;
    }

    private float? Advance(Face face, char ch)
    {
        if (!face.Widths.TryGetValue(ch, out var width))
        {
            try
            {
                width = (float)ruler.MeasureText(ch.ToString(), 1, new PdfPoint(0, 0), face.Font)[^1].EndBaseLine.X;
            }
            catch (Exception)
            {
                width = null;
            }
            face.Widths[ch] = width;
        }
        return width;
    }

    private Face Get(TextStyle style)
    {
        var path = Paths.GetOrAdd((Settings.UseSystemFonts ? style.Family : null, style.Bold == true), key => Find(key.Item1, key.Item2, output));
        if (!faces.TryGetValue(path, out var face))
            face = faces[path] = new Face(output.AddTrueTypeFont(File.ReadAllBytes(path)), new());
        return face;
    }

    private static string Find(string? family, bool bold, PdfDocumentBuilder builder)
    {
        if (!string.IsNullOrWhiteSpace(family))
        {
            try
            {
                var start = new ProcessStartInfo("fc-match", new[] { "-f", "%{file}", family + (bold ? ":bold" : "") })
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = Process.Start(start)!;
                var file = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                if (file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) && File.Exists(file)
                    && builder.CanUseTrueTypeFont(File.ReadAllBytes(file), out _))
                    return file;
            }
            catch (Exception)
            {
                // No fontconfig here: DejaVu Sans serves.
            }
        }
        var fallback = bold ? DejaVuBold : DejaVu;
        if (!File.Exists(fallback))
            throw new FileNotFoundException($"Font {fallback} is missing: install the Debian package fonts-dejavu-core.", fallback);
        return fallback;
    }
}

internal static class PdfWriter
{
    private sealed record Section(PageDescriptor Page, LayoutContext Context, float HeaderHeight, float FooterHeight, List<List<(Slice Slice, float Y)>> Pages);

    public static byte[] Write(IDocument document)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("QuestPDF licence not set: set QuestPDF.Settings.License (e.g. LicenseType.Community) before generating a PDF.");

        var container = new DocumentContainer();
        document.Compose(container);

        using var builder = new PdfDocumentBuilder();
        if (document.GetMetadata().Title is string title)
            builder.DocumentInformation.Title = title;
        var conformance = document.GetSettings().PDFA_Conformance;
        if (conformance != PDFA_Conformance.None)
            builder.ArchiveStandard = Enum.Parse<PdfAStandard>(conformance.ToString().Replace("PDFA_", "A"));

        var size = container.Pages.FirstOrDefault()?.PageSize ?? PageSizes.A4;
        PdfPageBuilder? first = builder.AddPage(size.Width, size.Height);
        var fonts = new Fonts(builder, first);
        var sections = container.Pages.Select(p => Paginate(p, fonts)).ToList();
        for (var s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            var page = section.Page;
            var group = sections.Where(x => x.Page.Group == page.Group).ToList();
            var before = group.TakeWhile(x => x != section).Sum(x => x.Pages.Count);
            section.Context.Total = group.Sum(x => x.Pages.Count);
            var width = page.PageSize.Width - page.Left - page.Right;

            for (var i = 0; i < section.Pages.Count; i++)
            {
                section.Context.Page = before + i + 1;
                var pdfPage = first ?? builder.AddPage(page.PageSize.Width, page.PageSize.Height);
                first = null;
                void Draw(Slice slice, float top) => DrawSlice(pdfPage, fonts, slice, top, page.PageSize.Height);

                Draw(Slice.Stack(page.BackgroundLayer.Layout(section.Context, page.Left, width)), page.Top);
                Draw(Slice.Stack(page.HeaderLayer.Layout(section.Context, page.Left, width)), page.Top);
                foreach (var (slice, y) in section.Pages[i])
                    Draw(slice, page.Top + section.HeaderHeight + y);
                Draw(Slice.Stack(page.FooterLayer.Layout(section.Context, page.Left, width)), page.PageSize.Height - page.Bottom - section.FooterHeight);
            }
        }
        return builder.Build();
    }

    // Slices fill a page top to bottom; a slice that does not fit starts the next page, where
    // leading spacing is dropped and a table's header is repeated.
    private static Section Paginate(PageDescriptor page, Fonts fonts)
    {
        var context = new LayoutContext(fonts, (page.Style ?? (s => s))(TextStyle.Default));
        var width = page.PageSize.Width - page.Left - page.Right;
        var headerHeight = Slice.Stack(page.HeaderLayer.Layout(context, page.Left, width)).Height;
        var footerHeight = Slice.Stack(page.FooterLayer.Layout(context, page.Left, width)).Height;
        context.BodyHeight = page.PageSize.Height - page.Top - page.Bottom - headerHeight - footerHeight;

        var slices = page.ContentLayer.Layout(context, page.Left, width);
        var pages = new List<List<(Slice, float)>> { new() };
        var y = 0f;
        for (var i = 0; i < slices.Count; i++)
        {
            var slice = slices[i];
            var needed = slice.Height + (slice.KeepWithNext && i + 1 < slices.Count ? slices[i + 1].Height : 0);
            if (y > 0 && y + needed > context.BodyHeight + 0.01f)
            {
                pages.Add(new());
                y = 0;
            }
            if (y == 0 && pages.Count > 1)
            {
                if (slice.Ops.Count == 0)
                    continue;
                if (slice.RepeatedHeader is Slice header)
                {
                    pages[^1].Add((header, 0));
                    y = header.Height;
                }
            }
            pages[^1].Add((slice, y));
            y += slice.Height;
        }
        return new Section(page, context, headerHeight, footerHeight, pages);
    }

    private static void DrawSlice(PdfPageBuilder page, Fonts fonts, Slice slice, float top, float pageHeight)
    {
        foreach (var op in slice.Ops)
        {
            var y = pageHeight - top - op.Y;
            switch (op.Kind)
            {
                case OpKind.Text:
                    var rgb = Rgb(op.Style!.Color);
                    page.SetTextAndFillColor(rgb[0], rgb[1], rgb[2]);
                    page.AddText(op.Text!, op.Style.Size!.Value, new PdfPoint(op.X, y), fonts.For(op.Style));
                    break;
                case OpKind.Fill:
                    page.SetTextAndFillColor(0, 0, 0);
                    page.DrawRectangle(new PdfPoint(op.X, y - op.H), op.W, op.H, 0, true);
                    break;
                case OpKind.Line:
                    page.DrawLine(new PdfPoint(op.X, y), new PdfPoint(op.X + op.W, y - op.H), op.Thickness);
                    break;
            }
        }
    }

    private static byte[] Rgb(string? color)
    {
        var hex = (color ?? "").TrimStart('#');
        return Regex.IsMatch(hex, "^([0-9a-fA-F]{2})?[0-9a-fA-F]{6}$") ? Convert.FromHexString(hex[^6..]) : new byte[3];
    }
}
