/*
 * Replaces QuestPDF's Document and its generation (QuestPDF may not be used: its licence charges
 * larger companies). Each page section flows onto as many physical pages as its content needs;
 * every physical page repeats the section's background layer and footer. The same drawing goes to a
 * Skia PDF document and, for GenerateImages, to one PNG per physical page at the requested DPI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly Action<IDocumentContainer> _handler;
        private Document(Action<IDocumentContainer> handler) => _handler = handler;

        /// <summary>Stores the compose action; GeneratePdf/GenerateImages run it.</summary>
        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        internal List<(PageDescriptor Page, Element? Content)> Layout()
        {
            var container = new DocumentContainer();
            _handler(container);
            var pages = new List<(PageDescriptor, Element?)>();
            foreach (var page in container.Pages)
            {
                var (width, height) = ContentArea(page);
                Element? rest = page.ContentSlot;
                do
                {
                    var split = rest.Split(width, height, page.Style, fresh: true);
                    pages.Add((page, split.Head));
                    rest = split.Tail;
                } while (rest is not null);
            }
            return pages;
        }

        private static (float Width, float Height) ContentArea(PageDescriptor page)
        {
            var width = page.PageSize.Width - 2 * page.MarginValue;
            return (width, page.PageSize.Height - 2 * page.MarginValue - page.FooterSlot.Height(width, page.Style));
        }

        internal static void DrawPage(SKCanvas canvas, PageDescriptor page, Element? content)
        {
            var size = page.PageSize;
            var m = page.MarginValue;
            var (width, height) = ContentArea(page);
            if (page.Color is not null)
                canvas.Clear(Element.ParseColor(page.Color));
            page.BackgroundSlot.Draw(canvas, 0, 0, size.Width, size.Height, page.Style);
            content?.Draw(canvas, m, m, width, height, page.Style);
            page.FooterSlot.Draw(canvas, m, m + height, width, size.Height - 2 * m - height, page.Style);
        }
    }

    public static class GenerateExtensions
    {
        /// <summary>Writes the PDF to <paramref name="filePath"/> (overwriting).</summary>
        public static void GeneratePdf(this Document document, string filePath)
        {
            var pages = document.Layout();
            using var stream = File.Create(filePath);
            using var pdf = SKDocument.CreatePdf(stream);
            foreach (var (page, content) in pages)
            {
                var canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
                Document.DrawPage(canvas, page, content);
                pdf.EndPage();
            }
            pdf.Close();
        }

        /// <summary>One PNG per physical page, in order, drawn exactly as in the PDF.</summary>
        public static IEnumerable<byte[]> GenerateImages(this Document document, ImageGenerationSettings settings)
        {
            var scale = settings.RasterDpi / 72f;
            var images = new List<byte[]>();
            foreach (var (page, content) in document.Layout())
            {
                var info = new SKImageInfo((int)Math.Ceiling(page.PageSize.Width * scale), (int)Math.Ceiling(page.PageSize.Height * scale));
                using var surface = SKSurface.Create(info);
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Scale(scale);
                Document.DrawPage(surface.Canvas, page, content);
                using var image = surface.Snapshot();
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                images.Add(png.ToArray());
            }
            return images;
        }
    }
}
