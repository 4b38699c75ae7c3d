/*
 * Replaces QuestPDF's fluent API (QuestPDF may not be used: its licence charges larger companies):
 * only the members that the PDF exporters and FortuneKit.Pdf call. Each call builds our own
 * element tree (Layout.cs) at once, so handlers run when they are called, in call order.
 */
using System;
using System.Collections.Generic;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginValue { get; private set; }
        internal string? Color { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Slot ContentSlot { get; } = new();
        internal Slot FooterSlot { get; } = new();
        internal Slot BackgroundSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginValue = value;
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Content() => ContentSlot;
        /// <summary>Repeated at the bottom of every physical page of this page section.</summary>
        public IContainer Footer() => FooterSlot;
        /// <summary>Drawn under the content over the whole of every physical page of this section.</summary>
        public IContainer Background() => BackgroundSlot;
    }

    public static class PageExtensions
    {
        public static IDocumentContainer Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)document).Pages.Add(page);
            return document;
        }
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = [];
    }

    public sealed class ColumnDescriptor
    {
        internal Column Element { get; } = new();
        public IContainer Item()
        {
            var slot = new Slot();
            Element.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal Row Element { get; } = new();
        private IContainer Add(SizeKind kind, float size)
        {
            var slot = new Slot();
            Element.Items.Add((kind, size, slot));
            return slot;
        }
        public IContainer RelativeItem(float size = 1) => Add(SizeKind.Relative, size);
        public IContainer ConstantItem(float size) => Add(SizeKind.Constant, size);
        public IContainer AutoItem() => Add(SizeKind.Auto, 0);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<(bool Constant, float Size)> Columns { get; } = [];
        public void ConstantColumn(float width) => Columns.Add((true, width));
        public void RelativeColumn(float width = 1) => Columns.Add((false, width));
    }

    public sealed class TableCellDescriptor
    {
        internal List<Slot> Cells { get; } = [];
        public IContainer Cell()
        {
            var slot = new Slot();
            Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal Table Element { get; } = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var columns = new TableColumnsDefinitionDescriptor();
            handler(columns);
            Element.Columns.AddRange(columns.Columns);
        }
        /// <summary>Header cells, repeated on every page the table spans.</summary>
        public void Header(Action<TableCellDescriptor> handler)
        {
            var header = new TableCellDescriptor();
            handler(header);
            Element.HeaderCells.AddRange(header.Cells);
        }
        /// <summary>The next body cell; cells fill the rows left to right.</summary>
        public IContainer Cell()
        {
            var slot = new Slot();
            Element.Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TextBlockDescriptor
    {
        private readonly Text _text;
        internal TextBlockDescriptor(Text text) => _text = text;
        private TextBlockDescriptor Set(Func<TextStyle, TextStyle> change) { _text.Own = change(_text.Own); return this; }
        public TextBlockDescriptor FontSize(float value) => Set(s => s with { Size = value });
        public TextBlockDescriptor FontColor(string color) => Set(s => s with { Color = color });
        public TextBlockDescriptor SemiBold() => Set(s => s with { Weight = 600 });
        public TextBlockDescriptor Bold() => Set(s => s with { Weight = 700 });
        public TextBlockDescriptor LineHeight(float? factor) => Set(s => s with { LineHeightFactor = factor });
    }

    public interface ILine { }

    public static class LineExtensions
    {
        public static ILine LineHorizontal(this IContainer element, float thickness) => ((Slot)element).Set(new Line(thickness));
        public static ILine LineColor(this ILine line, string color)
        {
            ((Line)line).Color = color;
            return line;
        }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
        public static TextStyle LineHeight(this TextStyle style, float? factor) => style with { LineHeightFactor = factor };
    }

    public static class ContainerExtensions
    {
        private static IContainer Wrap(IContainer element, Decorator decorator) => ((Slot)element).Set(decorator).Inner;

        public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            ((Slot)element).Set(column.Element);
            handler(column);
        }

        public static void Row(this IContainer element, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            ((Slot)element).Set(row.Element);
            handler(row);
        }

        public static void Table(this IContainer element, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            ((Slot)element).Set(table.Element);
            handler(table);
        }

        /// <summary>Text that wraps inside the width at any character; "\n" starts a new line.</summary>
        public static TextBlockDescriptor Text(this IContainer element, string? text) =>
            new(((Slot)element).Set(new Text(text ?? "")));

        public static IContainer PaddingTop(this IContainer element, float value) => Wrap(element, new Padding(0, value, 0, 0));
        public static IContainer Padding(this IContainer element, float value) => Wrap(element, new Padding(value, value, value, value));
        public static IContainer Background(this IContainer element, string color) => Wrap(element, new Background(color));
        public static IContainer Border(this IContainer element, float value) => Wrap(element, new Border(value, value, value, value));
        public static IContainer BorderBottom(this IContainer element, float value) => Wrap(element, new Border(0, 0, 0, value));

        /// <summary>Colours the border that the previous Border/BorderBottom call added.</summary>
        public static IContainer BorderColor(this IContainer element, string color)
        {
            if (((Slot)element).Owner is Border border) border.Color = color;
            return element;
        }

        public static IContainer AlignCenter(this IContainer element) => Wrap(element, new AlignCenter());
        public static IContainer AlignMiddle(this IContainer element) => Wrap(element, new AlignMiddle());
        public static IContainer Width(this IContainer element, float value) => Wrap(element, new FixedWidth(value));
        public static IContainer Height(this IContainer element, float value) => Wrap(element, new FixedHeight(value));
        public static IContainer ShowEntire(this IContainer element) => Wrap(element, new ShowEntire());
        public static IContainer DefaultTextStyle(this IContainer element, Func<TextStyle, TextStyle> handler) =>
            Wrap(element, new DefaultStyle(handler(TextStyle.Default)));

        /// <summary>SVG markup drawn at the available width (or Width), height from its viewBox.</summary>
        public static void Svg(this IContainer element, string svg) => ((Slot)element).Set(new SvgImage(svg));
    }
}
