/*
 * Stand-in for QuestPDF (not served by the package registry here): page sizes in points.
 */
namespace QuestPDF.Helpers;

public record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}
