/*
 * Draws the flying-star map on a fixed 700×760 canvas, rebuilding it from Presenter.FlyingStarMap
 * whenever the DataContext is replaced or its Presenter changes. Painting order is ring, then
 * arrows, then nodes with their labels, so node circles cover arrow ends. NodeCenter gives every
 * position on the ring. EdgePoint pulls arrow endpoints inward from the node centres, and
 * AddArrowHead aligns each head with the curve's final direction. The text helpers measure each
 * TextBlock before placing it so it can be centred or side-aligned. Layout ignores constraints and
 * always reports W×H.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZiweiPro.Presentation.Models;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Controls;

/// <summary>
/// 飞星四化图：在圆环上按宫位索引摆放十二个节点（索引 0 在顶部、顺时针排列），
/// 以着色的曲线箭头从出发宫指向入射宫。
/// </summary>
public sealed class ZiweiFlyingStarMapBoard : Control
{
    /// <summary>
    /// Cy is 356, above H/2 (380). With Ring 258 and NodeR 34, the bottom node's circle ends at y
    /// 648, leaving 112 px below it for mark text, while the top circle starts at y 64.
    /// </summary>
    private const double W = 700;
    private const double H = 760;
    private const double Cx = W / 2;
    private const double Cy = 356;
    private const double Ring = 258;
    private const double NodeR = 34;

    private readonly Canvas _canvas = new() { Width = W, Height = H };

    public ZiweiFlyingStarMapBoard()
    {
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        PresenterRedraw.Attach(this, Redraw);
        // Measure and arrange also return exactly W×H, so the control never stretches or shrinks.
        Width = W;
        Height = H;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        _canvas.Measure(new Size(W, H));
        return new Size(W, H);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(0, 0, W, H));
        return new Size(W, H);
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        if (DataContext is not ShellViewModel { Presenter: { } p }) return;
        var model = p.FlyingStarMap;

        // The ring is added first so every arrow and node paints over it.
        var ring = new Ellipse { Width = Ring * 2, Height = Ring * 2, Stroke = ChartColors.Grid, StrokeThickness = 1, Fill = Brushes.Transparent };
        Canvas.SetLeft(ring, Cx - Ring);
        Canvas.SetTop(ring, Cy - Ring);
        _canvas.Children.Add(ring);

        foreach (var a in model.Arrows)
        {
            // Both ends move from the node centre toward the chart centre: the start sits 3 px
            // outside the source circle, and the tip stops 9 px outside the target circle.
            var (fromX, fromY) = EdgePoint(a.FromIndex, NodeR + 3);
            var (tipX, tipY) = EdgePoint(a.ToIndex, NodeR + 9);
            var color = ChartColors.Sihua(a.Kind);
            // The control point equals the centre plus 0.32 times the chord midpoint's offset from
            // the centre, so curves bow inward. For example, a midpoint x of 500 gives 350 + 0.16
            // × 300 = 398. Arrows between opposite nodes have a midpoint near the centre and come
            // out almost straight.
            var controlX = Cx + (fromX + tipX - W) * 0.16;
            var controlY = Cy + (fromY + tipY - Cy * 2) * 0.16;
            var geometry = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(fromX, fromY), IsClosed = false };
            figure.Segments.Add(new QuadraticBezierSegment(new Point(controlX, controlY), new Point(tipX, tipY), true));
            geometry.Figures.Add(figure);
            _canvas.Children.Add(new Path { Data = geometry, Stroke = color, StrokeThickness = 1.3, Opacity = 0.55 });
            // A quadratic Bézier ends tangent to the control→end line, so building the head from
            // the control point lines it up with the curve.
            AddArrowHead(controlX, controlY, tipX, tipY, color);
        }

        foreach (var n in model.Nodes)
        {
            var (x, y) = NodeCenter(n.Index, Ring);
            var ellipse = new Ellipse { Width = NodeR * 2, Height = NodeR * 2 };
            ellipse.Fill = n.IsMing ? ChartColors.AccentSoft : Brushes.White;
            ellipse.Stroke = ChartColors.Ink;
            ellipse.StrokeThickness = 1.2;
            Canvas.SetLeft(ellipse, x - NodeR);
            Canvas.SetTop(ellipse, y - NodeR);
            _canvas.Children.Add(ellipse);

            AddCenteredText(n.Branch, x, y - 20, 15, ChartColors.Current, true);
            AddCenteredText(Trunc(n.PalaceName, 4), x, y - 2, 12, ChartColors.Ink, false);
            // Ming takes precedence when a node is both, so only one mark is shown.
            if (n.IsMing || n.IsBody)
                AddCenteredText(n.IsMing ? "命" : "身", x, y + 15, 11, ChartColors.Accent, true);

            // Marks go to the right of a node whose centre is at or right of the vertical axis,
            // otherwise to the left.
            var rightSide = x >= Cx;
            // Marks stack downward from 4 px below the circle: birth marks every 15 px, then self
            // marks every 14 px.
            var markY = y + NodeR + 4;
            foreach (var mark in n.BirthMarks)
            {
                AddSideText(Trunc(mark, 6), x, markY, 11, ChartColors.Sihua(mark), rightSide, true);
                markY += 15;
            }

            foreach (var self in n.SelfMarks)
            {
                AddSideText(Trunc(self, 8), x, markY, 10, ChartColors.Muted, rightSide);
                markY += 14;
            }
        }
    }

    private static (double X, double Y) NodeCenter(int index, double radius)
    {
        // For example, index 3 gives angle 0, so the centre is (Cx + radius, Cy) at the right;
        // index 6 lands at the bottom.
        var angle = (-90 + index * 30) * Math.PI / 180.0;
        return (Cx + radius * Math.Cos(angle), Cy + radius * Math.Sin(angle));
    }

    private static (double X, double Y) EdgePoint(int index, double inset)
    {
        var (nx, ny) = NodeCenter(index, Ring);
        var dx = Cx - nx;
        var dy = Cy - ny;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A node sitting at the chart centre has no inward direction, so its centre is returned
        // unchanged.
        if (len < 0.001) return (nx, ny);
        return (nx + dx / len * inset, ny + dy / len * inset);
    }

    private void AddArrowHead(double fromX, double fromY, double tipX, double tipY, Brush color)
    {
        // The head is a triangle whose base lies 7 px back from the tip, with half-width 0.55 × 7
        // = 3.85 px. A zero-length direction draws nothing.
        var dx = tipX - fromX;
        var dy = tipY - fromY;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return;
        var ux = dx / len;
        var uy = dy / len;
        const double size = 7;
        var baseX = tipX - ux * size;
        var baseY = tipY - uy * size;
        var px = -uy * size * 0.55;
        var py = ux * size * 0.55;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(tipX, tipY), true, true);
            context.LineTo(new Point(baseX + px, baseY + py), true, false);
            context.LineTo(new Point(baseX - px, baseY - py), true, false);
        }
        geometry.Freeze();
        _canvas.Children.Add(new Path { Data = geometry, Fill = color });
    }

    private void AddCenteredText(string text, double cx, double y, double fontSize, Brush color, bool bold)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = color,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        // Measuring with infinite space yields the natural text size; without it DesiredSize stays
        // zero and the text would not be centred.
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(block, cx - block.DesiredSize.Width / 2);
        Canvas.SetTop(block, y - block.DesiredSize.Height / 2);
        _canvas.Children.Add(block);
    }

    private void AddSideText(string text, double centerX, double y, double fontSize, Brush color, bool rightSide, bool bold = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = color,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
        };
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // On the right side, the left edge sits 4 px past the node rim. On the left side, the
        // measured width is subtracted so the text ends 4 px before the rim.
        var left = rightSide ? centerX + NodeR + 4 : centerX - NodeR - 4 - block.DesiredSize.Width;
        Canvas.SetLeft(block, left);
        Canvas.SetTop(block, y);
        _canvas.Children.Add(block);
    }

    /// <summary>
    /// Keeps the first max UTF-16 characters and appends an ellipsis, for example "ABCDEFG" with
    /// max 4 becomes "ABCD…". Shorter strings pass through unchanged.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
