// Stand-in for QuestPDF (not served here): a plain top-to-bottom layout of the composed elements,
// written for this project. Every element is laid out into slices: horizontal strips with their
// drawing operations, between which the content may move onto the next page.
using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using QuestPDF.Elements;

namespace QuestPDF.Layout;

internal enum OpKind
{
    Text,
    Fill,
    Line
}

// Positions are in points from the left page edge and from the top of the slice; a text's Y is
// its baseline, a line runs from (X, Y) by (W, H).
internal sealed record Op(OpKind Kind, float X, float Y, float W, float H, float Thickness = 0, string? Text = null, TextStyle? Style = null);

internal sealed class Slice(float height)
{
    public float Height = height;
    public readonly List<Op> Ops = new();
    public Slice? RepeatedHeader;
    public bool KeepWithNext;

    public static Slice Stack(IEnumerable<Slice> slices)
    {
        var merged = new Slice(0);
        foreach (var slice in slices)
        {
            merged.Ops.AddRange(slice.Ops.Select(op => op with { Y = op.Y + merged.Height }));
            merged.Height += slice.Height;
        }
        return merged;
    }
}

internal static class ListExtensions
{
    public static T Added<T>(this List<T> list, T item)
    {
        list.Add(item);
        return item;
    }
}

internal sealed class LayoutContext(Fonts fonts, TextStyle style)
{
    public readonly Fonts Fonts = fonts;
    public readonly TextStyle Style = style;
    public int Page = 1;
    public int Total = 1;
    public float BodyHeight = float.MaxValue;
}

// Padding given before the first border lies outside it, padding given after it inside.
internal class Container : Element, IContainer
{
    public Element? Child;
    public float PadTop, PadBottom, PadLeft, PadRight, OuterTop, OuterBottom, OuterLeft, OuterRight;
    public float BorderTop, BorderBottom, BorderSides, Align, VerticalAlign;
    public float? Width, MinWidth, MaxWidth, MinHeight;
    public bool KeepTogether;

    public void AddBorder(float top, float bottom, float sides)
    {
        if (BorderTop + BorderBottom + BorderSides == 0)
        {
            (OuterTop, OuterBottom, OuterLeft, OuterRight) = (PadTop, PadBottom, PadLeft, PadRight);
            PadTop = PadBottom = PadLeft = PadRight = 0;
        }
        (BorderTop, BorderBottom, BorderSides) = (Math.Max(BorderTop, top), Math.Max(BorderBottom, bottom), Math.Max(BorderSides, sides));
    }

    internal override float Measure(LayoutContext context)
    {
        if (Width is float fixedWidth)
            return fixedWidth;
        var width = (Child?.Measure(context) ?? 0) + PadLeft + PadRight + OuterLeft + OuterRight;
        return Math.Min(Math.Max(width, MinWidth ?? 0), MaxWidth ?? float.MaxValue);
    }

    internal override List<Slice> Layout(LayoutContext context, float x, float width) => Layout(context, x, width, 0);

    // stretch: the height of the table or row line this container stands in.
    internal List<Slice> Layout(LayoutContext context, float x, float width, float stretch)
    {
        var box = Width ?? Math.Min(width, MaxWidth ?? width);
        var boxX = x + OuterLeft;
        var boxWidth = Math.Max(0, box - OuterLeft - OuterRight);
        var innerX = boxX + PadLeft;
        var innerWidth = Math.Max(0, boxWidth - PadLeft - PadRight);
        if (Align > 0 && Child != null)
        {
            var natural = Math.Min(innerWidth, Child.Measure(context));
            innerX += (innerWidth - natural) * Align;
            innerWidth = natural;
        }

        var slices = Child?.Layout(context, innerX, innerWidth) ?? new List<Slice>();
        var height = slices.Sum(s => s.Height) + PadTop + PadBottom;
        var extra = Math.Max(MinHeight ?? 0, stretch - OuterTop - OuterBottom) - height;
        if (extra > 0.01f)
        {
            slices.Insert(0, new Slice(extra * VerticalAlign));
            slices.Add(new Slice(extra * (1 - VerticalAlign)));
        }
        slices.Insert(0, new Slice(PadTop));
        slices.Add(new Slice(PadBottom));
        slices.RemoveAll(s => s.Height <= 0 && s.Ops.Count == 0);
        height = slices.Sum(s => s.Height);

        var bordered = BorderTop + BorderBottom + BorderSides > 0;
        if (bordered || (KeepTogether && slices.Count > 1 && height <= context.BodyHeight))
        {
            var merged = Slice.Stack(slices);
            merged.Ops.AddRange(new[]
            {
                new Op(OpKind.Line, boxX, 0, boxWidth, 0, BorderTop),
                new Op(OpKind.Line, boxX, merged.Height, boxWidth, 0, BorderBottom),
                new Op(OpKind.Line, boxX, 0, 0, merged.Height, BorderSides),
                new Op(OpKind.Line, boxX + boxWidth, 0, 0, merged.Height, BorderSides)
            }.Where(op => op.Thickness > 0));
            slices = new List<Slice> { merged };
        }
        if (OuterTop > 0)
            slices.Insert(0, new Slice(OuterTop));
        if (OuterBottom > 0)
            slices.Add(new Slice(OuterBottom));
        return slices;
    }
}

internal sealed class TableCell : Container, ITableCellContainer
{
    public uint Span = 1;
}

internal sealed class Column : Element
{
    public readonly List<Container> Items = new();
    public float Spacing;

    internal override float Measure(LayoutContext context) => Items.Select(i => i.Measure(context)).DefaultIfEmpty(0).Max();

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var slices = new List<Slice>();
        foreach (var item in Items)
        {
            if (slices.Count > 0 && Spacing > 0)
                slices.Add(new Slice(Spacing));
            slices.AddRange(item.Layout(context, x, width));
        }
        return slices;
    }
}

internal enum RowItemKind
{
    Relative,
    Auto,
    Constant
}

// A row is laid out as one slice: its items stand side by side and move to a new page together.
internal sealed class Row : Element
{
    public readonly List<(Container Item, RowItemKind Kind, float Size)> Items = new();
    public float Spacing;

    private float Gaps => Spacing * Math.Max(0, Items.Count - 1);

    internal override float Measure(LayoutContext context) =>
        Items.Sum(i => i.Kind == RowItemKind.Constant ? i.Size : i.Item.Measure(context)) + Gaps;

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var widths = Items.Select(i => i.Kind switch
        {
            RowItemKind.Constant => i.Size,
            RowItemKind.Auto => i.Item.Measure(context),
            _ => 0
        }).ToArray();
        var rest = Math.Max(0, width - widths.Sum() - Gaps);
        var weights = Items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
        var parts = new List<(Container, float, float)>();
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == RowItemKind.Relative && weights > 0)
                widths[i] = rest * Items[i].Size / weights;
            parts.Add((Items[i].Item, x, widths[i]));
            x += widths[i] + Spacing;
        }
        return new List<Slice> { SideBySide(context, parts) };
    }

    // Parts lower than the line are laid out again stretched to its height, so that borders
    // and vertical alignment reach the full line.
    public static Slice SideBySide(LayoutContext context, List<(Container Item, float X, float Width)> parts)
    {
        var laid = parts.Select(p => Slice.Stack(p.Item.Layout(context, p.X, p.Width))).ToList();
        var line = new Slice(laid.Select(s => s.Height).DefaultIfEmpty(0).Max());
        for (var i = 0; i < parts.Count; i++)
        {
            var (item, x, width) = parts[i];
            var part = laid[i].Height < line.Height - 0.01f ? Slice.Stack(item.Layout(context, x, width, line.Height)) : laid[i];
            line.Ops.AddRange(part.Ops);
        }
        return line;
    }
}

// Cells fill rows left to right by the column count and their column span. Each row is one
// slice; the header rows are repeated on each page the table continues on.
internal sealed class Table : Element
{
    public readonly List<(bool Relative, float Size)> Columns = new();
    public readonly List<TableCell> Header = new();
    public readonly List<TableCell> Cells = new();

    internal override float Measure(LayoutContext context) => Columns.Where(c => !c.Relative).Sum(c => c.Size);

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var rest = Math.Max(0, width - Columns.Where(c => !c.Relative).Sum(c => c.Size));
        var weights = Columns.Where(c => c.Relative).Sum(c => c.Size);
        var widths = Columns.Select(c => c.Relative ? rest * c.Size / weights : c.Size).ToArray();

        Slice RowSlice(List<(TableCell Cell, int Column, int Span)> row) => Row.SideBySide(context, row.Select(p =>
            ((Container)p.Cell, x + widths.Take(p.Column).Sum(), widths.Skip(p.Column).Take(p.Span).Sum())).ToList());

        var slices = new List<Slice>();
        Slice? header = null;
        if (Header.Count > 0)
        {
            header = Slice.Stack(Place(Header).Select(RowSlice));
            header.KeepWithNext = true;
            slices.Add(header);
        }
        foreach (var row in Place(Cells))
        {
            var slice = RowSlice(row);
            slice.RepeatedHeader = header;
            slices.Add(slice);
        }
        return slices;
    }

    private List<List<(TableCell Cell, int Column, int Span)>> Place(IEnumerable<TableCell> cells)
    {
        var rows = new List<List<(TableCell, int, int)>>();
        var column = Columns.Count;
        foreach (var cell in cells)
        {
            var span = (int)Math.Clamp(cell.Span, 1, Math.Max(1, Columns.Count));
            if (column + span > Columns.Count)
            {
                rows.Add(new());
                column = 0;
            }
            rows[^1].Add((cell, column, span));
            column += span;
        }
        return rows;
    }
}

internal enum PageNumber
{
    None,
    Current,
    Total
}

internal sealed class Span
{
    public string Text = "";
    public PageNumber Number;
    public TextStyle Style = TextStyle.Default;
}

// Text is broken into words (each with its trailing spaces) and filled greedily into lines.
internal sealed class TextBlock : Element
{
    public readonly List<Span> Spans = new();
    public float Align;

    private record Word(string Text, TextStyle Style, float Width, float TrimmedWidth);

    private List<Word?> Words(LayoutContext context)
    {
        var words = new List<Word?>();
        foreach (var span in Spans)
        {
            var style = context.Style.Over(span.Style);
            var text = span.Number switch
            {
                PageNumber.Current => context.Page.ToString(CultureInfo.InvariantCulture),
                PageNumber.Total => context.Total.ToString(CultureInfo.InvariantCulture),
                _ => span.Text
            };
            text = context.Fonts.Clean(style, text);
            foreach (Match m in Regex.Matches(text, @"\n|[^ \n]+ *| +"))
                words.Add(m.Value == "\n" ? null : Make(context, m.Value, style));
        }
        return words;
    }

    internal override float Measure(LayoutContext context) => Lines(context, float.MaxValue).Max(l => l.Width);

    private List<(List<Word> Words, float Width)> Lines(LayoutContext context, float width)
    {
        var lines = new List<List<Word>> { new() };
        var used = 0f;
        foreach (var word in Words(context))
        {
            if (word == null)
            {
                lines.Add(new());
                used = 0;
                continue;
            }
            // A word wider than a whole line is broken between its characters.
            var parts = word.TrimmedWidth > width ? word.Text.Select(ch => Make(context, ch.ToString(), word.Style)) : new[] { word };
            foreach (var part in parts)
            {
                if (lines[^1].Count > 0 && used + part.TrimmedWidth > width + 0.01f)
                {
                    lines.Add(new());
                    used = 0;
                }
                lines[^1].Add(part);
                used += part.Width;
            }
        }
        if (lines.Count > 1 && lines[^1].Count == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines.Select(l => (l, l.Count == 0 ? 0 : l.SkipLast(1).Sum(w => w.Width) + l[^1].TrimmedWidth)).ToList();
    }

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var slices = new List<Slice>();
        var blockSize = context.Style.Over(Spans.FirstOrDefault()?.Style ?? TextStyle.Default).Size!.Value;
        foreach (var (line, lineWidth) in Lines(context, width))
        {
            var size = line.Select(w => w.Style.Size!.Value).DefaultIfEmpty(blockSize).Max();
            var slice = new Slice(size * 1.2f);
            var at = x + Math.Max(0, width - lineWidth) * Align;
            foreach (var word in line)
            {
                // Neighbouring words of one style are written as one run of text.
                if (slice.Ops.Count > 0 && slice.Ops[^1].Style == word.Style)
                    slice.Ops[^1] = slice.Ops[^1] with { Text = slice.Ops[^1].Text + word.Text };
                else
                    slice.Ops.Add(new Op(OpKind.Text, at, size * 0.95f, 0, 0, Text: word.Text, Style: word.Style));
                at += word.Width;
            }
            slices.Add(slice);
        }
        return slices;
    }

    private static Word Make(LayoutContext context, string text, TextStyle style) =>
        new(text, style, context.Fonts.Width(style, text), context.Fonts.Width(style, text.TrimEnd()));
}

internal sealed class HorizontalLine(float thickness) : Element
{
    internal override float Measure(LayoutContext context) => 0;

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var slice = new Slice(thickness);
        slice.Ops.Add(new Op(OpKind.Line, x, thickness / 2, width, 0, thickness));
        return new List<Slice> { slice };
    }
}

// Draws the <rect> elements of an SVG (as ZXing writes QR codes), filled black and scaled to
// the width given.
internal sealed class SvgImage : Element
{
    private readonly float viewWidth, viewHeight;
    private readonly List<float[]> rects;

    public SvgImage(string svg)
    {
        var root = Regex.Match(svg, @"<svg\b[^>]*>").Value;
        var box = Attribute(root, "viewBox").Split(' ', ',').Where(p => p != "").Select(Number).ToArray();
        (viewWidth, viewHeight) = box.Length == 4 ? (box[2], box[3]) : (Number(Attribute(root, "width")), Number(Attribute(root, "height")));
        rects = Regex.Matches(svg, @"<rect\b[^>]*>")
            .Select(m => new[] { "x", "y", "width", "height" }.Select(a => Number(Attribute(m.Value, a))).ToArray()).ToList();
    }

    private static string Attribute(string tag, string name) => Regex.Match(tag, $@"\s{name}\s*=\s*""([^""]*)""").Groups[1].Value;

    private static float Number(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    internal override float Measure(LayoutContext context) => viewWidth;

    internal override List<Slice> Layout(LayoutContext context, float x, float width)
    {
        var scale = viewWidth > 0 ? width / viewWidth : 1;
        var slice = new Slice(viewHeight * scale);
        foreach (var r in rects)
            slice.Ops.Add(new Op(OpKind.Fill, x + r[0] * scale, r[1] * scale, r[2] * scale, r[3] * scale));
        return new List<Slice> { slice };
    }
}
