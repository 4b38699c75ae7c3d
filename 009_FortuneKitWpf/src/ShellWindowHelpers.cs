/*
 * Window helpers shared by the products' main windows: fitting the window into the screen's work
 * area, and rendering a window that was never shown into a PNG file for documentation and checks.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FortuneKit.Wpf;

public static class ShellWindowHelpers
{
    /// <summary>
    /// Clamps each side to the work area, taking the full work-area size when a side is unset (NaN)
    /// or not positive, then centres the window; a 1200-wide window on a 1920-wide area starting at
    /// 0 gets Left = (1920 − 1200) / 2 = 360.
    /// </summary>
    public static void SizeToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(window.Width > 0 && !double.IsNaN(window.Width) ? window.Width : area.Width, area.Width);
        window.Height = Math.Min(window.Height > 0 && !double.IsNaN(window.Height) ? window.Height : area.Height, area.Height);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }

    public static void RenderToPng(Window window, string path, int width, double height)
    {
        // Without a FrameworkElement as content there is nothing to lay out, and no file is
        // written.
        if (window.Content is not FrameworkElement root)
        {
            return;
        }

        // The window was never shown, so its content is measured and arranged here at the
        // requested size before it is drawn.
        var size = new Size(width, height);
        root.Measure(size);
        root.Arrange(new Rect(size));
        root.UpdateLayout();

        var bitmap = new RenderTargetBitmap(width, (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Background first, white when unset, then the content through a VisualBrush over the
            // same rectangle.
            context.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(size));
            context.DrawRectangle(new VisualBrush(root), null, new Rect(size));
        }

        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
