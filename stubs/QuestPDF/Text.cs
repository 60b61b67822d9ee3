/*
 * Stand-in for QuestPDF (not served by the package registry here): a block of text spans, each
 * with its own style, wrapped at word breaks to the width it gets and aligned within it. Fonts
 * come from the machine through SkiaSharp; a family the machine lacks falls back to its default
 * font.
 */
using System.Text.RegularExpressions;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class TextSpan(string text)
{
    public string Text { get; } = text;
    public TextStyle Style { get; set; } = TextStyle.Default;
}

internal sealed partial class TextElement : Element
{
    public List<TextSpan> Spans { get; } = new();
    public Align Alignment { get; set; } = Align.Start;

    private sealed record Piece(string Text, float X, SKFont Font, SKColor Color);

    private sealed class Line
    {
        public List<Piece> Pieces { get; } = new();
        /// <summary>Where the next piece starts; Width ends at the last word, so trailing spaces
        /// don't count.</summary>
        public float End, Width, Ascent, Height;
        public bool Wrapped;

        public void Fit(SKFont font)
        {
            Ascent = Math.Max(Ascent, -font.Metrics.Ascent);
            Height = Math.Max(Height, font.Spacing);
        }
    }

    [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
    private static partial Regex Tokens();

    private List<Line> Layout(Context ctx, float width)
    {
        var lines = new List<Line> { new() };
        foreach (var span in Spans)
        {
            var style = span.Style.Over(ctx.DefaultStyle);
            var font  = Fonts.Get(style);
            var color = SKColor.Parse(style.Color ?? "#000000");
            lines[^1].Fit(font);
            foreach (Match m in Tokens().Matches(span.Text.Replace("\r\n", "\n")))
            {
                var line = lines[^1];
                if (m.Value == "\n")
                {
                    lines.Add(new Line());
                    lines[^1].Fit(font);
                    continue;
                }
                var isSpace = char.IsWhiteSpace(m.Value[0]);
                var w = font.MeasureText(m.Value);
                if (!isSpace && line.Width > 0 && line.End + w > width)
                {
                    line = new Line { Wrapped = true };
                    lines.Add(line);
                }
                // A wrapped line doesn't start with the space that the break replaced.
                if (isSpace && line.Wrapped && line.Pieces.Count == 0) continue;
                line.Fit(font);
                line.Pieces.Add(new Piece(m.Value, line.End, font, color));
                line.End += w;
                if (!isSpace) line.Width = line.End;
            }
        }
        return lines;
    }

    public override (float W, float H) Measure(Context ctx, float width)
    {
        var lines = Layout(ctx, width);
        return (lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    public override void Draw(Context ctx, float x, float y, float w, float h)
    {
        foreach (var line in Layout(ctx, w))
        {
            var free = w - line.Width;
            var lx = x + (Alignment == Align.End ? free : Alignment == Align.Center ? free / 2 : 0);
            foreach (var piece in line.Pieces.Where(p => !string.IsNullOrWhiteSpace(p.Text)))
            {
                using var paint = new SKPaint { Color = piece.Color, IsAntialias = true };
                ctx.Canvas.DrawText(piece.Text, lx + piece.X, y + line.Ascent, piece.Font, paint);
            }
            y += line.Height;
        }
    }
}

/// <summary>Fonts are kept for the life of the process, one per family, weight, slant and
/// size.</summary>
internal static class Fonts
{
    private static readonly Dictionary<(string?, int, bool, float), SKFont> Cache = new();

    public static SKFont Get(TextStyle style)
    {
        var key = (style.Family, style.Weight ?? 400, style.Italic ?? false, style.Size ?? 12);
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var font))
            {
                var typeface = SKTypeface.FromFamilyName(key.Item1, (SKFontStyleWeight)key.Item2,
                    SKFontStyleWidth.Normal, key.Item3 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                Cache[key] = font = new SKFont(typeface ?? SKTypeface.Default, key.Item4);
            }
            return font;
        }
    }
}
