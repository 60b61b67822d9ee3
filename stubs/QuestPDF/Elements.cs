/*
 * Stand-in for QuestPDF (not served by the package registry here): the layout elements behind the
 * fluent calls. Each element measures itself for a given width, giving the size it needs, and
 * draws itself into the box its parent hands it, on a SkiaSharp canvas. A Container is a slot that
 * one fluent call fills; the decorators (padding, alignment, width, height cap, background,
 * border) are containers that wrap the next element of the chain.
 */
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>What measuring and drawing share: the page's default text style and, while drawing,
/// the canvas.</summary>
internal sealed class Context(TextStyle defaultStyle)
{
    public TextStyle DefaultStyle { get; } = defaultStyle;
    public SKCanvas Canvas { get; set; } = null!;
}

internal abstract class Element
{
    /// <summary>The size the element needs when it may be at most <paramref name="width"/> wide.</summary>
    public abstract (float W, float H) Measure(Context ctx, float width);

    public abstract void Draw(Context ctx, float x, float y, float w, float h);

    protected static SKPaint Fill(string color) => new() { Color = SKColor.Parse(color), IsAntialias = true };
}

internal class Container : Element, IContainer
{
    public Element? Child { get; set; }

    public T Set<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    public override (float W, float H) Measure(Context ctx, float width)
        => Child?.Measure(ctx, width) ?? (0, 0);

    public override void Draw(Context ctx, float x, float y, float w, float h)
        => Child?.Draw(ctx, x, y, w, h);
}

internal sealed class PaddingBox(float left, float top, float right, float bottom) : Container
{
    public override (float W, float H) Measure(Context ctx, float width)
    {
        var (w, h) = base.Measure(ctx, Math.Max(0, width - left - right));
        return (w + left + right, h + top + bottom);
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
        => base.Draw(ctx, x + left, y + top, Math.Max(0, w - left - right), Math.Max(0, h - top - bottom));
}

internal enum Align { Start, Center, End }

/// <summary>Gives its child its natural size along each aligned axis and places it there; an
/// axis left unaligned is filled.</summary>
internal sealed class AlignBox(Align? horizontal, Align? vertical) : Container
{
    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        var (cw, ch) = base.Measure(ctx, w);
        cw = horizontal == null ? w : Math.Min(cw, w);
        ch = vertical == null ? h : Math.Min(ch, h);
        base.Draw(ctx, x + Offset(horizontal, w - cw), y + Offset(vertical, h - ch), cw, ch);
    }

    private static float Offset(Align? align, float free) => align switch
    {
        Align.Center => free / 2,
        Align.End    => free,
        _            => 0,
    };
}

internal sealed class WidthBox(float width) : Container
{
    public override (float W, float H) Measure(Context ctx, float available)
        => (Math.Min(width, available), base.Measure(ctx, Math.Min(width, available)).H);

    public override void Draw(Context ctx, float x, float y, float w, float h)
        => base.Draw(ctx, x, y, Math.Min(width, w), h);
}

internal sealed class MaxHeightBox(float maxHeight) : Container
{
    public override (float W, float H) Measure(Context ctx, float width)
    {
        var (w, h) = base.Measure(ctx, width);
        return (w, Math.Min(h, maxHeight));
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
        => base.Draw(ctx, x, y, w, Math.Min(h, maxHeight));
}

internal sealed class BackgroundBox(string color) : Container
{
    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        using var paint = Fill(color);
        ctx.Canvas.DrawRect(x, y, w, h, paint);
        base.Draw(ctx, x, y, w, h);
    }
}

/// <summary>A bottom border drawn over the lower edge of the box; it takes no space.</summary>
internal sealed class BorderBox(float bottom) : Container
{
    public string Color { get; set; } = "#000000";

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        base.Draw(ctx, x, y, w, h);
        using var paint = Fill(Color);
        ctx.Canvas.DrawRect(x, y + h - bottom, w, bottom, paint);
    }
}

internal sealed class ColumnElement : Element
{
    public float Spacing { get; set; }
    public List<Container> Items { get; } = new();

    public override (float W, float H) Measure(Context ctx, float width)
    {
        float w = 0, h = 0;
        foreach (var item in Items)
        {
            var size = item.Measure(ctx, width);
            w = Math.Max(w, size.W);
            h += size.H;
        }
        return (w, h + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        foreach (var item in Items)
        {
            var ih = item.Measure(ctx, w).H;
            item.Draw(ctx, x, y, w, ih);
            y += ih + Spacing;
        }
    }
}

/// <summary>Constant items keep their width; relative items share what is left by weight.</summary>
internal sealed class RowElement : Element
{
    public List<(float? Constant, float Relative, Container Slot)> Items { get; } = new();

    private float[] Widths(float width) => SplitWidths(width, Items.Select(i => (i.Constant, i.Relative)).ToList());

    internal static float[] SplitWidths(float width, List<(float? Constant, float Relative)> parts)
    {
        var free = Math.Max(0, width - parts.Sum(p => p.Constant ?? 0));
        var weights = parts.Where(p => p.Constant == null).Sum(p => p.Relative);
        return parts.Select(p => p.Constant ?? (weights > 0 ? free * p.Relative / weights : 0)).ToArray();
    }

    public override (float W, float H) Measure(Context ctx, float width)
    {
        var widths = Widths(width);
        return (width, Items.Select((item, i) => item.Slot.Measure(ctx, widths[i]).H).DefaultIfEmpty(0).Max());
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        var widths = Widths(w);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(ctx, x, y, widths[i], h);
            x += widths[i];
        }
    }
}

/// <summary>Cells fill the rows left to right; the header row is kept apart so that each page the
/// table continues on can repeat it.</summary>
internal sealed class TableElement : Element
{
    public List<(float? Constant, float Relative)> Columns { get; } = new();
    public List<Container> HeaderCells { get; } = new();
    public List<Container> Cells { get; } = new();

    public TableRow? Header => HeaderCells.Count > 0 ? new TableRow(this, HeaderCells) : null;

    public IEnumerable<TableRow> Rows => Cells.Chunk(Math.Max(1, Columns.Count)).Select(cells => new TableRow(this, cells));

    private IEnumerable<TableRow> AllRows => Header is { } header ? Rows.Prepend(header) : Rows;

    public override (float W, float H) Measure(Context ctx, float width)
        => (width, AllRows.Sum(r => r.Measure(ctx, width).H));

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        foreach (var row in AllRows)
        {
            var rh = row.Measure(ctx, w).H;
            row.Draw(ctx, x, y, w, rh);
            y += rh;
        }
    }
}

internal sealed class TableRow(TableElement table, IReadOnlyList<Container> cells) : Element
{
    public override (float W, float H) Measure(Context ctx, float width)
    {
        var widths = RowElement.SplitWidths(width, table.Columns);
        return (width, cells.Select((c, i) => c.Measure(ctx, widths[i]).H).DefaultIfEmpty(0).Max());
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        var widths = RowElement.SplitWidths(w, table.Columns);
        for (var i = 0; i < cells.Count; i++)
        {
            cells[i].Draw(ctx, x, y, widths[i], h);
            x += widths[i];
        }
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override (float W, float H) Measure(Context ctx, float width) => (width, thickness);

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        using var paint = Fill(Color);
        ctx.Canvas.DrawRect(x, y, w, thickness, paint);
    }
}

/// <summary>Fills the width it gets at its own aspect ratio, and is scaled down to fit a box that
/// is smaller than that. Bytes that don't decode give an empty element.</summary>
internal sealed class ImageElement(byte[] data) : Element
{
    private readonly SKImage? _image = SKImage.FromEncodedData(data);

    public override (float W, float H) Measure(Context ctx, float width)
        => _image == null ? (0, 0) : (width, width * _image.Height / _image.Width);

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        if (_image == null) return;
        var scale = Math.Min(w / _image.Width, h / _image.Height);
        ctx.Canvas.DrawImage(_image, SKRect.Create(x, y, _image.Width * scale, _image.Height * scale),
            new SKSamplingOptions(SKFilterMode.Nearest));
    }
}
