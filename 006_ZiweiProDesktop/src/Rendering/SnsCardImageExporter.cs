/*
 * Turns an export request into a PNG on disk. It maps the size kind to pixels, has
 * SnsCardElementBuilder build the visual, names the file from template, date, size and theme, and
 * renders offscreen. It reports the path, dimensions and byte count, and the engine given at
 * construction is passed to every build.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Desktop.Rendering;

/// <summary>
/// <see cref="ISnsCardImageExporter"/> の WPF実装。SNSプレビュー素材を書き出す。
/// </summary>
public sealed class SnsCardImageExporter : ISnsCardImageExporter
{
    private readonly IZiweiCalculationEngine _engine;
    private const bool IsPremiumBuild = true;

    public SnsCardImageExporter(IZiweiCalculationEngine engine)
    {
        _engine = engine;
    }

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        // Creates the output folder if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        var (width, height) = SizeOf(request.Size);
        var element = SnsCardElementBuilder.Build(_engine, request.ReferenceChart, request.Template, request.Date, request.ColorTheme, request.Profile, width, height);

        var fileName = SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme);
        var path = Path.Combine(request.OutputDirectory, fileName);
        // File.Create overwrites an existing file of the same name, so repeated exports with
        // identical settings replace each other.
        RenderElementToPng(element, path, width, height);

        // The length is read after the render stream has been disposed, so it is the size of the
        // finished file.
        var info = new FileInfo(path);
        return new SnsCardExportResult(path, width, height, info.Length, "SNS投稿素材を作成しました。");
    }

    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request)
    {
        // 当日の1枚を書き出す
        return [Export(request)];
    }

    /// <summary>
    /// Any size other than Story yields the 1080 square.
    /// </summary>
    private static (int Width, int Height) SizeOf(SnsCardSizeKind size) => size switch
    {
        SnsCardSizeKind.Story => (1080, 1920),
        _ => (1080, 1080),
    };

    private static void RenderElementToPng(FrameworkElement element, string outputPath, int width, int height)
    {
        // The element has never been in a window, so layout must be forced here; otherwise it has
        // zero size and renders blank.
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();

        // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the
        // element's layout size exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }
}
