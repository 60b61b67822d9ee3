/*
 * Stand-in for QuestPDF (not served by the package registry here): the fluent calls that build a
 * document, and GeneratePdf, which lays it out into pages and writes them through SkiaSharp's PDF
 * backend. The page content flows down the page; when the next item of its main column, or the
 * next row of a table in that column, doesn't fit, it continues on a new page, where the table's
 * header is drawn again. The footer is drawn at the bottom of every page.
 */
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages;

    private Document(List<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    public void GeneratePdf(string filePath)
    {
        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        foreach (var page in _pages) page.Render(pdf);
        pdf.Close();
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = new();
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private float _marginX, _marginY;
    private TextStyle _defaultStyle = TextStyle.Default;
    private readonly Container _content = new();
    private readonly Container _footer = new();

    public void Size(PageSize size) => _size = size;
    public void MarginHorizontal(float value, Unit unit) => _marginX = Points(value, unit);
    public void MarginVertical(float value, Unit unit) => _marginY = Points(value, unit);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _defaultStyle = handler(TextStyle.Default);
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    private static float Points(float value, Unit unit) => unit switch
    {
        Unit.Centimetre => value / 2.54f * 72,
        _ => value,
    };

    /// <summary>A piece of the content that a page break may come before: what is drawn, the
    /// space above it, and the table header that a new page repeats before it.</summary>
    private sealed record ContentPiece(Element Element, float SpacingBefore, TableRow? RepeatedHeader);

    /// <summary>The main column's items, with each table among them broken into its rows, so that
    /// pages can break between them. Content that isn't a column is one piece.</summary>
    private IEnumerable<ContentPiece> Pieces()
    {
        // Content whose direct child is not a column becomes one piece, and a table is broken into
        // rows only when it is the direct child of a column item. Any other nesting, such as a
        // table inside padding, is never split across pages here, whereas QuestPDF pages through
        // nested content of any kind.
        if (_content.Child is not ColumnElement column)
        {
            yield return new ContentPiece(_content, 0, null);
            yield break;
        }
        for (var i = 0; i < column.Items.Count; i++)
        {
            var spacing = i == 0 ? 0 : column.Spacing;
            if (column.Items[i].Child is TableElement table)
            {
                var header = table.Header;
                if (header != null) yield return new ContentPiece(header, spacing, null);
                foreach (var row in table.Rows)
                {
                    yield return new ContentPiece(row, header != null ? 0 : spacing, header);
                    spacing = 0;
                }
            }
            else
            {
                yield return new ContentPiece(column.Items[i], spacing, null);
            }
        }
    }

    internal void Render(SKDocument pdf)
    {
        var ctx = new Context(_defaultStyle);
        var width = _size.Width - 2 * _marginX;
        var footerHeight = _footer.Measure(ctx, width).H;
        var height = _size.Height - 2 * _marginY - footerHeight;

        var pages = new List<List<(Element Element, float Y, float H)>> { new() };
        float y = 0;
        foreach (var piece in Pieces())
        {
            var h = piece.Element.Measure(ctx, width).H;
            var gap = pages[^1].Count == 0 ? 0 : piece.SpacingBefore;
            // A piece that is taller than the page on its own is still placed at the top of the
            // page and runs over the footer and the page edge. QuestPDF instead splits such
            // content across pages or reports a layout error.
            if (pages[^1].Count > 0 && y + gap + h > height)
            {
                pages.Add(new());
                y = gap = 0;
                if (piece.RepeatedHeader is { } header)
                {
                    var hh = header.Measure(ctx, width).H;
                    pages[^1].Add((header, 0, hh));
                    y = hh;
                }
            }
            pages[^1].Add((piece.Element, y + gap, h));
            y += gap + h;
        }

        foreach (var placed in pages)
        {
            ctx.Canvas = pdf.BeginPage(_size.Width, _size.Height);
            foreach (var (element, top, h) in placed)
                element.Draw(ctx, _marginX, _marginY + top, width, h);
            _footer.Draw(ctx, _marginX, _size.Height - _marginY - footerHeight, width, footerHeight);
            pdf.EndPage();
        }
    }
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Column { get; } = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowElement Row { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(null, size);
    public IContainer ConstantItem(float size) => Add(size, 0);

    private Container Add(float? constant, float relative)
    {
        var slot = new Container();
        Row.Items.Add((constant, relative, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Table { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(Table));

    public void Header(Action<TableCellDescriptor> handler)
        => handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float size = 1) => _table.Columns.Add((null, size));
    public void ConstantColumn(float size) => _table.Columns.Add((size, 0));
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;

    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell()
    {
        var slot = new Container();
        _cells.Add(slot);
        return slot;
    }
}

public class TextSpanDescriptor
{
    internal TextSpan Span { get; }

    internal TextSpanDescriptor(TextSpan span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    private readonly TextElement _block;

    internal TextBlockDescriptor(TextElement block) : base(block.Spans[0]) => _block = block;

    public void AlignCenter() => _block.Alignment = Align.Center;
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T d, float size) where T : TextSpanDescriptor => Style(d, s => s.FontSize(size));
    public static T FontColor<T>(this T d, string color) where T : TextSpanDescriptor => Style(d, s => s.FontColor(color));
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Weight = 700 });
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Weight = 600 });
    public static T Italic<T>(this T d) where T : TextSpanDescriptor => Style(d, s => s with { Italic = true });

    private static T Style<T>(T d, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        d.Span.Style = change(d.Span.Style);
        return d;
    }
}

public sealed class TextDescriptor
{
    internal TextElement Block { get; } = new();

    public TextSpanDescriptor Span(string text)
    {
        var span = new TextSpan(text);
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }

    /// <summary>The image is always scaled to fit its area, keeping its aspect ratio.</summary>
    public void FitArea() { }
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public void LineColor(string color) => _line.Color = color;
}

public static class ElementExtensions
{
    private static T Set<T>(IContainer container, T element) where T : Element => ((Container)container).Set(element);

    public static IContainer Padding(this IContainer c, float value) => Set(c, new PaddingBox(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Set(c, new PaddingBox(0, value, 0, 0));
    public static IContainer AlignRight(this IContainer c) => Set(c, new AlignBox(Align.End, null));
    public static IContainer AlignCenter(this IContainer c) => Set(c, new AlignBox(Align.Center, null));
    public static IContainer AlignMiddle(this IContainer c) => Set(c, new AlignBox(null, Align.Center));
    public static IContainer Width(this IContainer c, float value) => Set(c, new WidthBox(value));
    public static IContainer MaxHeight(this IContainer c, float value) => Set(c, new MaxHeightBox(value));
    public static IContainer Background(this IContainer c, string color) => Set(c, new BackgroundBox(color));
    public static IContainer BorderBottom(this IContainer c, float value) => Set(c, new BorderBox(value));

    /// <summary>Colours the border that the previous call in the chain drew.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (c is BorderBox border) border.Color = color;
        return c;
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Set(c, d.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Set(c, d.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Set(c, d.Table);
    }

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var block = Set(c, new TextElement());
        block.Spans.Add(new TextSpan(text ?? ""));
        return new TextBlockDescriptor(block);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var d = new TextDescriptor();
        handler(d);
        Set(c, d.Block);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Set(c, new ImageElement(data));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
        => new(Set(c, new LineElement(thickness)));
}
