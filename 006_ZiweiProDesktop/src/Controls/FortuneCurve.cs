/*
 * Draws a line chart of fortune energy on a private Canvas that the control hosts as its only
 * visual child. The Mode property picks the annual or decade point list from the DataContext's
 * presenter. Redraw rebuilds every line, dot and label from scratch whenever the mode, data
 * context (or its Presenter), size or arrangement changes. Energy is read on a 0–100 scale and
 * mapped onto the plot height, and ChartColors supplies the fixed brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Controls;

internal static class ChartColors
{
    public static readonly Brush Ink = New("#1F2430");
    public static readonly Brush Muted = New("#6B7280");
    public static readonly Brush Grid = New("#E6E8EF");
    public static readonly Brush Accent = New("#5A3FA0");
    public static readonly Brush AccentSoft = New("#EFEAF7");
    public static readonly Brush Current = New("#C0392B");
    public static readonly Brush Ming = New("#5A3FA0");
    public static readonly Brush Body = New("#2F77C7");

    /// <summary>
    /// Cases are tested in the order shown, so a string holding several markers takes the earliest
    /// matching color. Anything without a marker gets Muted.
    /// </summary>
    public static Brush Sihua(string kind) => kind switch
    {
        var k when k.Contains('禄') => New("#1F9D57"),
        var k when k.Contains('権') => New("#D8943B"),
        var k when k.Contains('科') => New("#2F77C7"),
        var k when k.Contains('忌') => New("#C0392B"),
        _ => Muted
    };

    /// <summary>
    /// Each call creates a new brush instance.
    /// </summary>
    public static Brush New(string hex) => new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);
}

/// <summary>
/// 大限/流年の吉凶エネルギーを、白地の線グラフで読ませる簡易チャート。
/// 「大限の線グラフで山谷を見せる」（テキスト羅列より概観しやすい）。
/// </summary>
public sealed class FortuneCurve : Control
{
    private readonly Canvas _canvas = new();

    /// <summary>
    /// The default mode is "decade", and any value other than exactly "annual" draws the decade
    /// curve.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(string), typeof(FortuneCurve),
            new FrameworkPropertyMetadata("decade", FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((FortuneCurve)d).Redraw()));

    public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

    public FortuneCurve()
    {
        // The canvas is not part of a template, so it must be registered here and exposed through
        // VisualChildrenCount and GetVisualChild to be rendered at all.
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        PresenterRedraw.Attach(this, Redraw);
        SizeChanged += (_, _) => Redraw();
        MinHeight = 220;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        // Under infinite space, such as inside a StackPanel, the control falls back to 640 wide
        // and MinHeight tall instead of returning infinity.
        var size = new Size(double.IsInfinity(constraint.Width) ? 640 : constraint.Width,
                            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        // Redrawing on every arrange pass keeps the figures matched to the final size.
        Redraw();
        return arrangeBounds;
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        // Without a ShellViewModel whose Presenter is set, the canvas is left empty.
        if (DataContext is not ShellViewModel { Presenter: { } presenter }) return;
        var points = Mode == "annual" ? presenter.AnnualCurve : presenter.DecadeCurve;
        if (points.Count == 0) return;

        // ActualWidth and ActualHeight are 0 before the first layout, so the same fallbacks as in
        // MeasureOverride apply.
        var width = ActualWidth <= 0 ? 640 : ActualWidth;
        var height = ActualHeight <= 0 ? MinHeight : ActualHeight;
        var padLeft = 18d;
        var padRight = 14d;
        var padTop = 18d;
        // The large bottom pad leaves room for the label row beneath the plot.
        var padBottom = 54d;
        var plotW = width - padLeft - padRight;
        var plotH = height - padTop - padBottom;

        // Points are spread evenly from padLeft to the right edge. For example, 5 points over a
        // plotW of 600 land at 18, 168, 318, 468 and 618. A single point is centred, which avoids
        // dividing by zero.
        double X(int index) => points.Count != 1
            ? padLeft + plotW * index / (points.Count - 1)
            : padLeft + plotW / 2;
        // Energy is clamped to 0–100, so 150 plots at the top and -20 at the bottom. With height
        // 220, plotH is 148, and energy 50 gives y = 18 + 148 × 0.5 = 92.
        double Y(int energy) => padTop + plotH * (1 - Math.Clamp(energy / 100d, 0, 1));

        // 横グリッド
        foreach (var level in new[] { 100, 66, 33 })
        {
            // Guide lines at 100, 66 and 33 use the same mapping as Y, and no line is drawn at 0.
            var y = padTop + plotH * (1 - level / 100d);
            _canvas.Children.Add(new Line { X1 = padLeft, Y1 = y, X2 = width - padRight, Y2 = y, Stroke = ChartColors.Grid, StrokeThickness = 1 });
        }

        // 折れ線
        var polyline = new Polyline { Stroke = ChartColors.Accent, StrokeThickness = 2.4 };
        for (var i = 0; i < points.Count; i++) polyline.Points.Add(new System.Windows.Point(X(i), Y(points[i].Energy)));
        _canvas.Children.Add(polyline);

        // 点とラベル
        for (var i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var cx = X(i);
            var cy = Y(p.Energy);
            var color = p.IsCurrent ? ChartColors.Current : ChartColors.Accent;
            // The current point is larger and uses the Current color, and the white stroke
            // separates each dot from the polyline beneath it.
            var dot = new Ellipse { Width = p.IsCurrent ? 13 : 9, Height = p.IsCurrent ? 13 : 9, Fill = color, Stroke = Brushes.White, StrokeThickness = 1.5 };
            Canvas.SetLeft(dot, cx - dot.Width / 2);
            Canvas.SetTop(dot, cy - dot.Height / 2);
            _canvas.Children.Add(dot);

            var sub = new TextBlock { Text = p.Sub, FontSize = 10, Foreground = p.IsCurrent ? ChartColors.Current : ChartColors.Muted, FontWeight = p.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal };
            // Measuring with unbounded size gives the text's natural width, so it can be centred
            // on the point before it is added to the canvas.
            sub.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Clamping keeps the text inside the control, so a wide text at the first point starts
            // at 0 instead of at a negative left.
            Canvas.SetLeft(sub, Math.Clamp(cx - sub.DesiredSize.Width / 2, 0, width - sub.DesiredSize.Width));
            // The sub text sits 22 px above the point's centre.
            Canvas.SetTop(sub, cy - 22);
            _canvas.Children.Add(sub);

            var label = new TextBlock { Text = p.Label, FontSize = 10, Foreground = p.IsCurrent ? ChartColors.Ink : ChartColors.Muted, FontWeight = p.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, Math.Clamp(cx - label.DesiredSize.Width / 2, 0, width - label.DesiredSize.Width));
            // Labels sit 10 px below the plot's bottom edge, inside the padded band.
            Canvas.SetTop(label, height - padBottom + 10);
            _canvas.Children.Add(label);
        }
    }
}
