/*
 * Builds the palace chart as a 4×4 grid of equal cells and rebuilds it whenever the DataContext is
 * replaced or its Presenter changes. Redraw clears the grid and reads the ShellViewModel's
 * Presenter. It adds one bordered cell per PalaceCell at that cell's own GridRow and GridCol, then
 * a summary block over the inner 2×2 area. The grid is the control's only child, so the control
 * measures and arranges it itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Desktop.Controls;

public sealed class ZiweiBoard : Control
{
    /// <summary>
    /// Four rows and four columns give twelve outer positions around a central 2×2 block; every
    /// piece of content lives inside this grid.
    /// </summary>
    private readonly Grid _grid = new();

    public ZiweiBoard()
    {
        // Star sizing makes every row and column an equal quarter of the control's height and
        // width.
        for (var i = 0; i < 4; i++)
        {
            _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Control has no content of its own. Without both registrations the grid would not render,
        // would get no inherited properties, and would not be returned by the visual-child
        // overrides below.
        AddVisualChild(_grid);
        AddLogicalChild(_grid);
        PresenterRedraw.Attach(this, Redraw);
        // MinHeight also serves as the fallback height when the measure constraint is unbounded.
        MinHeight = 560;
    }

    /// <summary>
    /// There is exactly one visual child, so the index is ignored.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _grid;

    protected override Size MeasureOverride(Size constraint)
    {
        // Finite constraints are returned in full, so the board takes all the space it is offered.
        // Unbounded sides fall back to 640 wide or MinHeight tall. For example, a 900-wide slot
        // with infinite height measures as 900×560.
        var w = double.IsInfinity(constraint.Width) ? 640.0 : constraint.Width;
        var h = double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height;
        var size = new Size(w, h);
        _grid.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _grid.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void Redraw()
    {
        // Clearing first means a DataContext that is not a ShellViewModel, or has a null
        // Presenter, leaves the board empty.
        _grid.Children.Clear();
        if (DataContext is not ShellViewModel { Presenter: { } p }) return;

        // Placement comes entirely from each cell's GridRow and GridCol. Cells that share a
        // position overlap, and the later one draws on top.
        foreach (var cell in p.PalaceCells)
            _grid.Children.Add(BuildPalaceCell(cell));

        // Added last, so the centre block draws above anything placed in the inner 2×2 area.
        _grid.Children.Add(BuildCenter(p));
    }

    /// <summary>
    /// The DockPanel has LastChildFill, so the middle stack must be added after the header and
    /// footer to take the space left between them.
    /// </summary>
    private static Border BuildPalaceCell(PalaceCell cell)
    {
        var border = new Border
        {
            BorderBrush = ChartColors.Grid,
            BorderThickness = new Thickness(0.75),
            Background = cell.IsCurrentDecade
                ? ChartColors.AccentSoft
                : Brushes.White,
            Padding = new Thickness(7, 6, 7, 6)
        };
        Grid.SetRow(border, cell.GridRow);
        Grid.SetColumn(border, cell.GridCol);

        var root = new DockPanel { LastChildFill = true };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stars = new StackPanel { Orientation = Orientation.Vertical };
        // Major stars are space-separated and get one line each; RemoveEmptyEntries drops doubled
        // spaces.
        foreach (var star in cell.MajorStars.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            stars.Children.Add(new TextBlock { Text = star, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = ChartColors.Ink });
        // The placeholder appears only for a truly empty string. A value of only spaces produces
        // neither star lines nor the placeholder.
        if (cell.MajorStars.Length == 0)
            stars.Children.Add(new TextBlock { Text = "（空宮）", FontSize = 12, Foreground = ChartColors.Muted });
        Grid.SetColumn(stars, 0);
        header.Children.Add(stars);

        // The decade age sits in the Auto column, so it hugs the right edge while the star column
        // takes the rest.
        var decade = new TextBlock
        {
            Text = cell.DecadeAge,
            FontSize = 10,
            Foreground = ChartColors.Accent,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(decade, 1);
        header.Children.Add(decade);

        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        // The trailing space separates the branch from the palace name in the horizontal footer.
        footer.Children.Add(new TextBlock
        {
            Text = cell.Branch + " ",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChartColors.Current
        });
        footer.Children.Add(new TextBlock
        {
            Text = cell.PalaceName,
            FontSize = 12,
            Foreground = ChartColors.Ink,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The two chips are independent, so a palace that is both Ming and Body shows both.
        if (cell.IsMing)
            footer.Children.Add(MarkChip("命", ChartColors.Ming));
        if (cell.IsBody)
            footer.Children.Add(MarkChip("身", ChartColors.Body));
        root.Children.Add(footer);

        var middle = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        // Each of the four detail lines is skipped when null or whitespace, so the middle area can
        // be empty.
        if (!string.IsNullOrWhiteSpace(cell.MinorStars))
        {
            middle.Children.Add(new TextBlock
            {
                Text = cell.MinorStars,
                FontSize = 10.5,
                Foreground = ChartColors.Muted,
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(cell.Sihua))
        {
            middle.Children.Add(new TextBlock
            {
                Text = cell.Sihua,
                FontSize = 10.5,
                Foreground = ChartColors.Accent,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            });
        }

        if (!string.IsNullOrWhiteSpace(cell.SelfTransform))
        {
            middle.Children.Add(new TextBlock
            {
                Text = cell.SelfTransform,
                FontSize = 10,
                Foreground = ChartColors.Current,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            });
        }

        if (!string.IsNullOrWhiteSpace(cell.Brightness))
        {
            middle.Children.Add(new TextBlock
            {
                Text = cell.Brightness,
                FontSize = 9.5,
                Foreground = ChartColors.Muted,
                TextWrapping = TextWrapping.Wrap
            });
        }

        root.Children.Add(middle);
        border.Child = root;
        return border;
    }

    private static Border MarkChip(string text, Brush color) => new()
    {
        Background = color,
        CornerRadius = new CornerRadius(3),
        Margin = new Thickness(4, 0, 0, 0),
        Padding = new Thickness(4, 0, 4, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold }
    };

    /// <summary>
    /// Row 1 and column 1 with spans of 2 cover the inner 2×2 of the 4×4 grid.
    /// </summary>
    private static Border BuildCenter(ChartPresenter p)
    {
        var border = new Border
        {
            BorderBrush = ChartColors.Accent,
            BorderThickness = new Thickness(1.2),
            Background = ChartColors.AccentSoft,
            Padding = new Thickness(14)
        };
        Grid.SetRow(border, 1);
        Grid.SetColumn(border, 1);
        Grid.SetRowSpan(border, 2);
        Grid.SetColumnSpan(border, 2);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // The local helper appends a centred, wrapping line to the stack. Line order below is
        // display order.
        void Line(string text, double size, Brush brush, bool bold = false)
        {
            stack.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = brush,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 2)
            });
        }

        Line(p.HeaderLine, 14, ChartColors.Ink, true);
        Line(p.LunarLabel, 11.5, ChartColors.Muted);
        Line("", 4, ChartColors.Muted); // spacer
        Line(p.FiveElementClassLabel, 13, ChartColors.Accent, true);
        Line(p.MingLabel, 12.5, ChartColors.Ink);
        Line(p.BodyLabel, 12, ChartColors.Ink);
        Line(p.ZiweiLabel, 12, ChartColors.Ink);
        // The life master and body master labels share one line, joined by a middle dot.
        Line(p.LifeMasterLabel + "・" + p.BodyMasterLabel, 11.5, ChartColors.Muted);
        Line(p.DecadeDirectionLabel, 11.5, ChartColors.Muted);

        border.Child = stack;
        return border;
    }
}
