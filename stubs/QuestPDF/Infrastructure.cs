/*
 * Stand-in for QuestPDF (not served by the package registry here): the shared types that the
 * fluent calls pass around. A TextStyle holds only what was set on it; unset values come from the
 * page's default style, then from the built-in defaults.
 */
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Centimetre }

/// <summary>A slot in the layout that one fluent call fills with an element.</summary>
public interface IContainer { }

public interface IDocumentContainer { }

public record TextStyle
{
    internal float?  Size   { get; init; }
    internal string? Color  { get; init; }
    internal string? Family { get; init; }
    internal int?    Weight { get; init; }
    internal bool?   Italic { get; init; }

    public static TextStyle Default { get; } = new();

    public TextStyle FontSize(float size)     => this with { Size = size };
    public TextStyle FontColor(string color)  => this with { Color = color };
    public TextStyle FontFamily(string name)  => this with { Family = name };

    /// <summary>Values set here win; the rest are taken from the parent style.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size   = Size   ?? parent.Size,
        Color  = Color  ?? parent.Color,
        Family = Family ?? parent.Family,
        Weight = Weight ?? parent.Weight,
        Italic = Italic ?? parent.Italic,
    };
}
