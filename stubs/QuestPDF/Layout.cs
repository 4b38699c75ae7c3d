/*
 * Replaces QuestPDF's layout engine (QuestPDF may not be used: its licence charges larger
 * companies) with a compact one of our own. Every element can measure its height at a width,
 * report its natural width, draw itself into a rectangle and split itself at a height into the
 * part that fits on this page and the rest. Columns split between items, tables between rows
 * (the header repeats), text between lines (Japanese breaks at any character), ShowEntire moves
 * its block whole; a page that has nothing on it yet always takes at least one line or row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;
using Svg.Skia.TypefaceProviders;

namespace QuestPDF.Elements
{
    internal readonly record struct Split(Element? Head, Element? Tail);

    internal abstract class Element
    {
        protected const float Eps = 0.01f;
        public abstract float Height(float width, TextStyle style);
        public virtual float NaturalWidth(TextStyle style) => float.PositiveInfinity;
        public abstract void Draw(SKCanvas canvas, float x, float y, float width, float height, TextStyle style);

        /// <summary>Head = what fits in <paramref name="height"/>, Tail = the rest (null when all fits).</summary>
        public virtual Split Split(float width, float height, TextStyle style, bool fresh) =>
            fresh || Height(width, style) <= height + Eps ? new(this, null) : new(null, this);

        internal static SKColor ParseColor(string? color) =>
            color is not null && SKColor.TryParse(color, out var c) ? c : SKColors.Black;
    }

    /// <summary>The IContainer behind every fluent call: holds one child, or nothing (height 0).</summary>
    internal sealed class Slot : Element, IContainer
    {
        public Element? Child { get; set; }
        public Element? Owner { get; init; }

        public T Set<T>(T child) where T : Element { Child = child; return child; }
        public override float Height(float w, TextStyle s) => Child?.Height(w, s) ?? 0;
        public override float NaturalWidth(TextStyle s) => Child?.NaturalWidth(s) ?? 0;
        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s) => Child?.Draw(c, x, y, w, h, s);
        public override Split Split(float w, float h, TextStyle s, bool fresh) =>
            Child is null ? new(this, null) : Child.Split(w, h, s, fresh);
    }

    /// <summary>An element with one inner slot; split copies it around each part of the child.</summary>
    internal abstract class Decorator : Element
    {
        public Slot Inner { get; private set; }
        protected Decorator() => Inner = new Slot { Owner = this };
        protected virtual (float X, float Y, float W, float H) InnerBox(float w, float h, TextStyle s) => (0, 0, w, h);
        protected virtual TextStyle InnerStyle(TextStyle s) => s;

        public override float Height(float w, TextStyle s) => Inner.Height(InnerBox(w, 0, s).W, InnerStyle(s)) - InnerBox(w, 0, s).H;
        public override float NaturalWidth(TextStyle s) => Inner.NaturalWidth(InnerStyle(s));
        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            var b = InnerBox(w, h, s);
            Inner.Draw(c, x + b.X, y + b.Y, b.W, b.H, InnerStyle(s));
        }

        public override Split Split(float w, float h, TextStyle s, bool fresh)
        {
            var b = InnerBox(w, h, s);
            var r = Inner.Split(b.W, b.H, InnerStyle(s), fresh);
            if (r.Tail is null) return new(this, null);
            return new(r.Head is null ? null : With(r.Head), With(r.Tail));
        }

        private Decorator With(Element child)
        {
            var copy = (Decorator)MemberwiseClone();
            copy.Inner = new Slot { Owner = copy, Child = child };
            return copy;
        }
    }

    internal sealed class Padding(float left, float top, float right, float bottom) : Decorator
    {
        protected override (float, float, float, float) InnerBox(float w, float h, TextStyle s) =>
            (left, top, Math.Max(0, w - left - right), h - top - bottom);
        public override float NaturalWidth(TextStyle s) => Inner.NaturalWidth(s) + left + right;
    }

    internal sealed class Background(string color) : Decorator
    {
        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            using var paint = new SKPaint { Color = ParseColor(color), IsAntialias = true };
            c.DrawRect(x, y, w, h, paint);
            base.Draw(c, x, y, w, h, s);
        }
    }

    /// <summary>Lines drawn on the edges over the content; they take no space (as QuestPDF's border).</summary>
    internal sealed class Border(float left, float top, float right, float bottom) : Decorator
    {
        public string Color { get; set; } = "#000000";
        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            base.Draw(c, x, y, w, h, s);
            using var paint = new SKPaint { Color = ParseColor(Color), IsAntialias = true };
            if (top > 0) c.DrawRect(x - left / 2, y - top / 2, w + (left + right) / 2, top, paint);
            if (bottom > 0) c.DrawRect(x - left / 2, y + h - bottom / 2, w + (left + right) / 2, bottom, paint);
            if (left > 0) c.DrawRect(x - left / 2, y - top / 2, left, h + (top + bottom) / 2, paint);
            if (right > 0) c.DrawRect(x + w - right / 2, y - top / 2, right, h + (top + bottom) / 2, paint);
        }
    }

    /// <summary>AlignCenter: the child at its natural width, centred horizontally.</summary>
    internal sealed class AlignCenter : Decorator
    {
        protected override (float, float, float, float) InnerBox(float w, float h, TextStyle s)
        {
            var cw = Math.Min(w, Inner.NaturalWidth(s));
            return ((w - cw) / 2, 0, cw, h);
        }
    }

    /// <summary>AlignMiddle: the child at its own height, centred vertically.</summary>
    internal sealed class AlignMiddle : Decorator
    {
        protected override (float, float, float, float) InnerBox(float w, float h, TextStyle s)
        {
            var ch = h <= 0 ? h : Math.Min(h, Inner.Height(w, s));
            return (0, h <= 0 ? 0 : (h - ch) / 2, w, h <= 0 ? h : ch);
        }
        public override float Height(float w, TextStyle s) => Inner.Height(w, s);
    }

    internal sealed class FixedWidth(float width) : Decorator
    {
        protected override (float, float, float, float) InnerBox(float w, float h, TextStyle s) => (0, 0, Math.Min(w, width), h);
        public override float NaturalWidth(TextStyle s) => width;
    }

    internal sealed class FixedHeight(float height) : Decorator
    {
        public override float Height(float w, TextStyle s) => height;
        public override Split Split(float w, float h, TextStyle s, bool fresh) =>
            fresh || height <= h + Eps ? new(this, null) : new(null, this);
    }

    /// <summary>ShowEntire: the block goes whole to the next page unless the page is empty.</summary>
    internal sealed class ShowEntire : Decorator
    {
        public override Split Split(float w, float h, TextStyle s, bool fresh) =>
            Height(w, s) <= h + Eps ? new(this, null) : fresh ? base.Split(w, h, s, fresh) : new(null, this);
    }

    internal sealed class DefaultStyle(TextStyle partial) : Decorator
    {
        protected override TextStyle InnerStyle(TextStyle s) => partial.Over(s);
    }

    internal sealed class Column : Element
    {
        public List<Element> Items { get; init; } = [];
        public override float Height(float w, TextStyle s) => Items.Sum(i => i.Height(w, s));
        public override float NaturalWidth(TextStyle s) => Items.Count == 0 ? 0 : Items.Max(i => i.NaturalWidth(s));

        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            foreach (var item in Items)
            {
                var ih = item.Height(w, s);
                item.Draw(c, x, y, w, ih, s);
                y += ih;
            }
        }

        public override Split Split(float w, float h, TextStyle s, bool fresh)
        {
            float used = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var ih = Items[i].Height(w, s);
                if (used + ih <= h + Eps) { used += ih; continue; }
                var r = Items[i].Split(w, h - used, s, fresh && used <= Eps);
                var head = Items.Take(i).Concat(r.Head is null ? [] : [r.Head]).ToList();
                var tail = (r.Tail is null ? [] : new[] { r.Tail }).Concat(Items.Skip(i + 1)).ToList();
                return new(head.Count == 0 ? null : new Column { Items = head }, tail.Count == 0 ? null : new Column { Items = tail });
            }
            return new(this, null);
        }
    }

    internal enum SizeKind { Constant, Relative, Auto }

    internal sealed class Row : Element
    {
        public List<(SizeKind Kind, float Size, Slot Slot)> Items { get; } = [];

        private float[] Widths(float w, TextStyle s)
        {
            var widths = new float[Items.Count];
            var rest = w;
            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i].Kind == SizeKind.Relative) continue;
                widths[i] = Items[i].Kind == SizeKind.Constant ? Items[i].Size : Math.Min(Math.Max(rest, 0), Items[i].Slot.NaturalWidth(s));
                rest -= widths[i];
            }
            var total = Items.Where(i => i.Kind == SizeKind.Relative).Sum(i => i.Size);
            for (var i = 0; i < Items.Count; i++)
                if (Items[i].Kind == SizeKind.Relative) widths[i] = Math.Max(0, rest) * Items[i].Size / total;
            return widths;
        }

        public override float Height(float w, TextStyle s)
        {
            var widths = Widths(w, s);
            return Items.Select((it, i) => it.Slot.Height(widths[i], s)).DefaultIfEmpty(0).Max();
        }

        public override float NaturalWidth(TextStyle s) => Items.Any(i => i.Kind == SizeKind.Relative)
            ? float.PositiveInfinity
            : Items.Sum(i => i.Kind == SizeKind.Constant ? i.Size : i.Slot.NaturalWidth(s));

        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            var widths = Widths(w, s);
            for (var i = 0; i < Items.Count; i++)
            {
                Items[i].Slot.Draw(c, x, y, widths[i], h, s);
                x += widths[i];
            }
        }
    }

    internal sealed class Table : Element
    {
        public List<(bool Constant, float Size)> Columns { get; init; } = [];
        public List<Slot> HeaderCells { get; init; } = [];
        public List<Slot> Cells { get; init; } = [];

        private float[] Widths(float w)
        {
            var rest = w - Columns.Where(c => c.Constant).Sum(c => c.Size);
            var total = Columns.Where(c => !c.Constant).Sum(c => c.Size);
            return Columns.Select(c => c.Constant ? c.Size : Math.Max(0, rest) * c.Size / total).ToArray();
        }

        private static List<List<Slot>> Rows(List<Slot> cells, int n) =>
            n == 0 ? [] : cells.Chunk(n).Select(r => r.ToList()).ToList();

        private static float RowHeight(List<Slot> row, float[] widths, TextStyle s) =>
            row.Select((cell, i) => cell.Height(widths[i], s)).DefaultIfEmpty(0).Max();

        public override float Height(float w, TextStyle s)
        {
            var widths = Widths(w);
            return Rows(HeaderCells, Columns.Count).Concat(Rows(Cells, Columns.Count)).Sum(r => RowHeight(r, widths, s));
        }

        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            var widths = Widths(w);
            foreach (var row in Rows(HeaderCells, Columns.Count).Concat(Rows(Cells, Columns.Count)))
            {
                var rh = RowHeight(row, widths, s);
                var cx = x;
                for (var i = 0; i < row.Count; i++)
                {
                    row[i].Draw(c, cx, y, widths[i], rh, s);
                    cx += widths[i];
                }
                y += rh;
            }
        }

        public override Split Split(float w, float h, TextStyle s, bool fresh)
        {
            var widths = Widths(w);
            var used = Rows(HeaderCells, Columns.Count).Sum(r => RowHeight(r, widths, s));
            var rows = Rows(Cells, Columns.Count);
            var fit = 0;
            while (fit < rows.Count && used + RowHeight(rows[fit], widths, s) <= h + Eps)
                used += RowHeight(rows[fit++], widths, s);
            if (fit == rows.Count) return new(this, null);
            if (fit == 0 && !fresh) return new(null, this);
            fit = Math.Max(fit, 1);
            var n = Columns.Count;
            Table Part(IEnumerable<Slot> cells) => new() { Columns = Columns, HeaderCells = HeaderCells, Cells = cells.ToList() };
            return new(Part(Cells.Take(fit * n)), fit == rows.Count ? null : Part(Cells.Skip(fit * n)));
        }
    }

    internal sealed class Text(string text) : Element
    {
        private static readonly string NoLineStart = "、。，．）」』】〕・ー！？!?,.)…ぁぃぅぇぉっゃゅょァィゥェォッャュョ";
        public TextStyle Own { get; set; } = TextStyle.Default;
        private (float Width, TextStyle Style, List<string> Lines)? _cache;

        internal static SKFont Font(TextStyle r)
        {
            var (typeface, embolden) = FontManager.Resolve(r.Family, r.Weight ?? 400);
            return new SKFont(typeface, r.Size ?? 12) { Embolden = embolden, Subpixel = true };
        }

        private static float LineHeight(TextStyle r) => (r.Size ?? 12) * (r.LineHeightFactor ?? 1.2f);

        private List<string> Lines(float w, TextStyle s)
        {
            var r = Own.Over(s);
            if (_cache is { } c && c.Width == w && c.Style == r) return c.Lines;
            using var font = Font(r);
            var lines = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var start = 0;
                float x = 0;
                for (var i = 0; i < paragraph.Length; i++)
                {
                    var n = char.IsHighSurrogate(paragraph[i]) && i + 1 < paragraph.Length ? 2 : 1;
                    var cw = font.MeasureText(paragraph.AsSpan(i, n));
                    if (x + cw > w + Eps && i > start && !NoLineStart.Contains(paragraph[i]))
                    {
                        var cut = i;
                        if (IsWordChar(paragraph[i]) && IsWordChar(paragraph[i - 1]))
                        {
                            var space = paragraph.LastIndexOf(' ', i - 1, i - start);
                            if (space > start) cut = space + 1;
                        }
                        lines.Add(paragraph[start..cut]);
                        start = cut;
                        x = font.MeasureText(paragraph.AsSpan(cut, i - cut));
                    }
                    x += cw;
                    i += n - 1;
                }
                lines.Add(paragraph[start..]);
            }
            _cache = (w, r, lines);
            return lines;
        }

        private static bool IsWordChar(char ch) => ch < 128 && char.IsLetterOrDigit(ch);

        public override float Height(float w, TextStyle s) => Lines(w, s).Count * LineHeight(Own.Over(s));

        public override float NaturalWidth(TextStyle s)
        {
            using var font = Font(Own.Over(s));
            return text.Replace("\r", "").Split('\n').Max(l => l.Sum(ch => font.MeasureText(ch.ToString()))) + 0.5f;
        }

        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            var r = Own.Over(s);
            using var font = Font(r);
            using var paint = new SKPaint { Color = ParseColor(r.Color ?? "#000000"), IsAntialias = true };
            var lh = LineHeight(r);
            var m = font.Metrics;
            var baseline = (lh - (m.Descent - m.Ascent)) / 2 - m.Ascent;
            foreach (var line in Lines(w, s))
            {
                c.DrawText(line, x, y + baseline, SKTextAlign.Left, font, paint);
                y += lh;
            }
        }

        public override Split Split(float w, float h, TextStyle s, bool fresh)
        {
            var lines = Lines(w, s);
            var fit = (int)Math.Floor((h + Eps) / LineHeight(Own.Over(s)));
            if (fit >= lines.Count) return new(this, null);
            if (fit <= 0 && !fresh) return new(null, this);
            fit = Math.Max(fit, 1);
            Text Part(IEnumerable<string> part) => new(string.Join("\n", part)) { Own = Own };
            return new(Part(lines.Take(fit)), Part(lines.Skip(fit)));
        }
    }

    internal sealed class Line(float thickness) : Element, QuestPDF.Fluent.ILine
    {
        public string Color { get; set; } = "#000000";
        public override float Height(float w, TextStyle s) => thickness;
        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            using var paint = new SKPaint { Color = ParseColor(Color), IsAntialias = true };
            c.DrawRect(x, y, w, thickness, paint);
        }
    }

    /// <summary>An SVG drawn by Svg.Skia at the available width, keeping its viewBox aspect.</summary>
    internal sealed class SvgImage : Element
    {
        private readonly SKSvg _svg = new();
        private readonly SKRect _bounds;

        public SvgImage(string markup)
        {
            _svg.Settings.TypefaceProviders = [new RegisteredFonts()];
            _bounds = _svg.FromSvg(markup)?.CullRect ?? SKRect.Empty;
        }

        public override float Height(float w, TextStyle s) => _bounds.Width <= 0 ? 0 : w * _bounds.Height / _bounds.Width;

        public override void Draw(SKCanvas c, float x, float y, float w, float h, TextStyle s)
        {
            if (_svg.Picture is not { } picture || _bounds.Width <= 0) return;
            c.Save();
            c.Translate(x, y);
            c.Scale(w / _bounds.Width);
            c.Translate(-_bounds.Left, -_bounds.Top);
            c.DrawPicture(picture);
            c.Restore();
        }

        /// <summary>SVG text (font-family 'serif') is drawn with the registered fonts so Japanese shows.</summary>
        private sealed class RegisteredFonts : ITypefaceProvider
        {
            public SKTypeface? FromFamilyName(string fontFamily, SKFontStyleWeight weight, SKFontStyleWidth width, SKFontStyleSlant slant) =>
                FontManager.SvgFamily is { } family ? FontManager.Resolve(family, (int)weight).Typeface : null;
        }
    }
}
