/*
 * Replaces QuestPDF (its licence charges larger companies): the QuestPDF.Infrastructure and
 * QuestPDF.Helpers types that the PDF exporters and FortuneKit.Pdf use. IContainer is a slot in
 * our own element tree (Layout.cs); TextStyle is a partial style merged over the inherited one.
 */
using System;

namespace QuestPDF.Infrastructure
{
    /// <summary>A place in the element tree that receives exactly one child element.</summary>
    public interface IContainer { }

    /// <summary>The document being composed; Page(...) adds a page section to it.</summary>
    public interface IDocumentContainer { }

    /// <summary>Partial text style; unset members come from the enclosing DefaultTextStyle.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }
        internal float? LineHeightFactor { get; init; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family,
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            Weight = Weight ?? parent.Weight,
            LineHeightFactor = LineHeightFactor ?? parent.LineHeightFactor,
        };
    }

    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 288;
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        public ImageCompressionQuality ImageCompressionQuality { get; set; } = ImageCompressionQuality.High;
    }

    public enum ImageFormat { Png }

    public enum ImageCompressionQuality { High }
}

namespace QuestPDF.Helpers
{
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }

    /// <summary>A page size in points.</summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }
}
