/*
 * Replaces QuestPDF's FontManager (QuestPDF may not be used: its licence charges larger companies).
 * Fonts are registered under a custom family name; a family may hold several weights (read from
 * the font file) and text picks the nearest one, emboldening when a heavier weight is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, List<SKTypeface>> Families = new(StringComparer.OrdinalIgnoreCase);
        private static string? _firstFamily;

        /// <summary>Registers the font in the stream under <paramref name="fontName"/>.</summary>
        public static void RegisterFontWithCustomName(string fontName, Stream stream)
        {
            using var data = SKData.Create(stream);
            var typeface = SKTypeface.FromData(data)
                ?? throw new ArgumentException($"Not a readable font: {fontName}", nameof(stream));
            lock (Gate)
            {
                if (!Families.TryGetValue(fontName, out var list))
                    Families[fontName] = list = [];
                list.Add(typeface);
                _firstFamily ??= fontName;
            }
        }

        /// <summary>The typeface for a family and weight, and whether it must be emboldened.</summary>
        internal static (SKTypeface Typeface, bool Embolden) Resolve(string? family, int weight)
        {
            lock (Gate)
            {
                if (family is not null && Families.TryGetValue(family, out var list) && list.Count > 0)
                {
                    var best = list.OrderBy(t => Math.Abs(t.FontWeight - weight)).First();
                    return (best, weight >= 600 && best.FontWeight < 600);
                }
            }
            var system = family is null ? null : SKTypeface.FromFamilyName(family, (SKFontStyleWeight)weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            return (system ?? SKTypeface.Default, false);
        }

        /// <summary>The family SVG text is drawn with: the first registered one (SVGs say only "serif").</summary>
        internal static string? SvgFamily { get { lock (Gate) return _firstFamily; } }
    }
}
