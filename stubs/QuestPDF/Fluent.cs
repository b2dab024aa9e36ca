// Stand-in for QuestPDF (not served here): the fluent API this project calls, written for it.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal int Group;
    internal PageSize PageSize = PageSizes.A4;
    internal float Top, Bottom, Left, Right;
    internal Func<TextStyle, TextStyle>? Style;
    internal readonly Container BackgroundLayer = new(), HeaderLayer = new(), ContentLayer = new(), FooterLayer = new();

    public void Size(PageSize size) => PageSize = size;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;

    public void MarginTop(float value, Unit unit = Unit.Point) => Top = unit.ToPoints(value);

    public void MarginBottom(float value, Unit unit = Unit.Point) => Bottom = unit.ToPoints(value);

    public void MarginLeft(float value, Unit unit = Unit.Point) => Left = unit.ToPoints(value);

    public void MarginRight(float value, Unit unit = Unit.Point) => Right = unit.ToPoints(value);

    public IContainer Background() => BackgroundLayer;

    public IContainer Header() => HeaderLayer;

    public IContainer Content() => ContentLayer;

    public IContainer Footer() => FooterLayer;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item() => Column.Items.Added(new Container());
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    public void Spacing(float value) => Row.Spacing = value;

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);

    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, unit.ToPoints(size));

    private Container Add(RowItemKind kind, float size) => Row.Items.Added((new Container(), kind, size)).Item1;
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly Table Table;

    internal TableColumnsDefinitionDescriptor(Table table) => Table = table;

    public void RelativeColumn(float size = 1) => Table.Columns.Add((true, size));

    public void ConstantColumn(float size, Unit unit = Unit.Point) => Table.Columns.Add((false, unit.ToPoints(size)));
}

public class TableCellDescriptor
{
    private readonly List<TableCell> cells;

    internal TableCellDescriptor(List<TableCell> cells) => this.cells = cells;

    public ITableCellContainer Cell() => cells.Added(new TableCell());
}

public sealed class TableDescriptor : TableCellDescriptor
{
    internal readonly Table Table;

    private TableDescriptor(Table table) : base(table.Cells) => Table = table;

    internal TableDescriptor() : this(new Table())
    {
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.Header));
}

public class TextSpanDescriptor
{
    internal readonly Span Span;

    internal TextSpanDescriptor(Span span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextBlock block;

    internal TextBlockDescriptor(TextBlock block) : base(block.Spans[0]) => this.block = block;

    public TextBlockDescriptor AlignRight()
    {
        block.Align = 1;
        return this;
    }

    public TextBlockDescriptor AlignCenter()
    {
        block.Align = 0.5f;
        return this;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public TextSpanDescriptor Span(string? text) => Add(new Span { Text = text ?? "" });

    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Number = PageNumber.Current });

    public TextSpanDescriptor TotalPages() => Add(new Span { Number = PageNumber.Total });

    private TextSpanDescriptor Add(Span span) => new(Block.Spans.Added(span));
}

public sealed class SvgImageDescriptor
{
    public SvgImageDescriptor FitWidth() => this;
}

public static class TextSpanStyleExtensions
{
    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor => Restyle(descriptor, s => s with { Bold = true });

    public static T NormalWeight<T>(this T descriptor) where T : TextSpanDescriptor => Restyle(descriptor, s => s with { Bold = false });

    // Italic text is set in the regular face.
    public static T Italic<T>(this T descriptor) where T : TextSpanDescriptor => descriptor;

    public static T FontSize<T>(this T descriptor, float size) where T : TextSpanDescriptor => Restyle(descriptor, s => s with { Size = size });

    public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor => Restyle(descriptor, s => s with { Color = color });

    private static T Restyle<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        descriptor.Span.Style = change(descriptor.Span.Style);
        return descriptor;
    }
}

public static class ContainerExtensions
{
    private static Container C(IContainer container) => (Container)container;

    private static IContainer Edit(IContainer container, Action<Container> change)
    {
        change(C(container));
        return container;
    }

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler, string name) => handler(container);

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    private static void Fill<T>(IContainer container, T descriptor, Action<T> handler, Func<T, Element> element)
    {
        handler(descriptor);
        C(container).Child = element(descriptor);
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => Fill(c, new ColumnDescriptor(), handler, d => d.Column);

    public static void Row(this IContainer c, Action<RowDescriptor> handler) => Fill(c, new RowDescriptor(), handler, d => d.Row);

    public static void Table(this IContainer c, Action<TableDescriptor> handler) => Fill(c, new TableDescriptor(), handler, d => d.Table);

    public static void Text(this IContainer c, Action<TextDescriptor> handler) => Fill(c, new TextDescriptor(), handler, d => d.Block);

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var block = new TextBlock();
        block.Spans.Add(new Span { Text = text ?? "" });
        C(c).Child = block;
        return new TextBlockDescriptor(block);
    }

    public static SvgImageDescriptor Svg(this IContainer c, string svg)
    {
        C(c).Child = new SvgImage(svg);
        return new SvgImageDescriptor();
    }

    public static void LineHorizontal(this IContainer c, float thickness) => C(c).Child = new HorizontalLine(thickness);

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
    {
        ((TableCell)cell).Span = columns;
        return cell;
    }

    public static IContainer Padding(this IContainer c, float value) => c.PaddingVertical(value).PaddingHorizontal(value);

    public static IContainer PaddingVertical(this IContainer c, float value) => c.PaddingTop(value).PaddingBottom(value);

    public static IContainer PaddingHorizontal(this IContainer c, float value) => c.PaddingLeft(value).PaddingRight(value);

    public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.PadTop += unit.ToPoints(value));

    public static IContainer PaddingBottom(this IContainer c, float value) => Edit(c, x => x.PadBottom += value);

    public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.PadLeft += unit.ToPoints(value));

    public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.PadRight += unit.ToPoints(value));

    public static IContainer Border(this IContainer c, float value) => Edit(c, x => x.AddBorder(value, value, value));

    public static IContainer BorderTop(this IContainer c, float value) => Edit(c, x => x.AddBorder(value, 0, 0));

    public static IContainer BorderBottom(this IContainer c, float value) => Edit(c, x => x.AddBorder(0, value, 0));

    public static IContainer BorderColor(this IContainer c, string color) => c;

    public static IContainer CornerRadius(this IContainer c, float value, Unit unit = Unit.Point) => c;

    public static IContainer AlignRight(this IContainer c) => Edit(c, x => x.Align = 1);

    public static IContainer AlignCenter(this IContainer c) => Edit(c, x => x.Align = 0.5f);

    public static IContainer AlignBottom(this IContainer c) => Edit(c, x => x.VerticalAlign = 1);

    public static IContainer AlignMiddle(this IContainer c) => Edit(c, x => x.VerticalAlign = 0.5f);

    public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.Width = unit.ToPoints(value));

    public static IContainer MinWidth(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.MinWidth = unit.ToPoints(value));

    public static IContainer MaxWidth(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.MaxWidth = unit.ToPoints(value));

    public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.MinHeight = unit.ToPoints(value));

    public static IContainer MinHeight(this IContainer c, float value, Unit unit = Unit.Point) => Edit(c, x => x.MinHeight = unit.ToPoints(value));

    public static IContainer PreventPageBreak(this IContainer c) => Edit(c, x => x.KeepTogether = true);

    public static IContainer ShowEntire(this IContainer c) => Edit(c, x => x.KeepTogether = true);

    // The caption stays horizontal: rotation is not drawn.
    public static IContainer RotateLayoutCounterclockwise(this IContainer c) => c;
}

public sealed class MergedDocument : IDocument
{
    private readonly List<IDocument> documents;

    internal MergedDocument(IEnumerable<IDocument> documents) => this.documents = documents.ToList();

    // Each document keeps its own page numbering.
    public void Compose(IDocumentContainer container)
    {
        foreach (var document in documents)
        {
            ((DocumentContainer)container).Group++;
            document.Compose(container);
        }
    }

    public DocumentMetadata GetMetadata() => documents.Count > 0 ? documents[0].GetMetadata() : new();

    public DocumentSettings GetSettings() => documents.Count > 0 ? documents[0].GetSettings() : new();
}

public static class Document
{
    public static MergedDocument Merge(IEnumerable<IDocument> documents) => new(documents);
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this IDocument document) => PdfWriter.Write(document);

    public static void GeneratePdf(this IDocument document, Stream stream) => stream.Write(PdfWriter.Write(document));
}
