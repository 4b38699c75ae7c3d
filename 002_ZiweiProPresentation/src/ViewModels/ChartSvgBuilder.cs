/*
 * Renders a birth chart as standalone SVG strings by appending markup to a StringBuilder. It can
 * draw a 4×4 palace grid with a summary box in its middle, fortune polylines, a compatibility bar
 * chart, and a circular map of transformation arrows. Build returns the chart-page set in a fixed
 * order; CompatibilitySvg is called on its own. Every coordinate goes through F, so numbers always
 * use a dot decimal separator. Caller text goes through Esc, and often Trunc, before it enters the
 * markup. The methods keep no state, and each one builds and returns its own string.
 */
using System.Text;
using ZiweiPro.Presentation.Models;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>星図 SVG 生成。</summary>
public static class ChartSvgBuilder
{
    private const string Navy = "#2A2440";
    private const string Purple = "#5A3FA0";
    private const string Enji = "#8A2433";
    private const string Ink = "#1A1410";
    private const string Line = "#D8D2E0";
    private const string Soft = "#F4F1FA";

    // 四化矢印の色は四化種別で分ける。
    // 生年四化の文字色（MapBirthColor）と同じ四色に揃え、配色の系統を保つ。
    private const string SihuaLu = "#1F9D57";   // 化禄＝吉・緑
    private const string SihuaQuan = "#D8943B";  // 化権＝金
    private const string SihuaKe = "#2F77C7";    // 化科＝青
    private const string SihuaJi = "#C0392B";    // 化忌＝凶・赤

    /// <summary>
    /// The order of the list is fixed: grid, decade curve, annual curve, then flying-star map. A
    /// caller that picks images by position depends on this order.
    /// </summary>
    public static IReadOnlyList<string> Build(ChartPresenter presenter) =>
    [
        ChartGridSvg(presenter),
        FortuneCurveSvg(presenter.DecadeCurve, "大限"),
        FortuneCurveSvg(presenter.AnnualCurve, "流年"),
        FlyingStarMapSvg(presenter.FlyingStarMap),
    ];

    public static string ChartGridSvg(ChartPresenter p)
    {
        // 616 = margin 8 + four cells of 150 + margin 8, so the 4×4 grid fills the canvas with an
        // 8-unit border on every side.
        const double canvas = 616;
        const double cell = 150;
        const double margin = 8;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(canvas)} {F(canvas)}' font-family='serif'>");
        foreach (var c in p.PalaceCells)
        {
            // GridCol and GridRow place the cell by whole-cell steps; column 2, row 3 lands at
            // (308, 458).
            var x = margin + c.GridCol * cell;
            var y = margin + c.GridRow * cell;
            var fill = c.IsCurrentDecade ? Soft : "#FFFFFF";
            sb.Append($"<rect x='{F(x)}' y='{F(y)}' width='{F(cell)}' height='{F(cell)}' fill='{fill}' stroke='{Line}' stroke-width='1'/>");
            // Major stars arrive as one space-separated string. Only the first three are drawn, 22
            // apart from y+26, so the third baseline sits at y+70 and stays clear of the
            // minor-star line at y+110.
            var stars = c.MajorStars.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sy = y + 26;
            foreach (var s in stars.Take(3))
            {
                sb.Append($"<text x='{F(x + 10)}' y='{F(sy)}' font-size='16' font-weight='bold' fill='{Navy}'>{Esc(s)}</text>");
                sy += 22;
            }
            // Null or blank minor stars emit no element at all, which also keeps Trunc from being
            // handed a null string.
            if (!string.IsNullOrWhiteSpace(c.MinorStars))
            {
                sb.Append($"<text x='{F(x + 10)}' y='{F(y + cell - 40)}' font-size='10' fill='{Ink}'>{Esc(Trunc(c.MinorStars, 14))}</text>");
            }
            // The decade age is right-aligned 8 units in from the cell's right edge, on the
            // opposite side from the star names.
            sb.Append($"<text x='{F(x + cell - 8)}' y='{F(y + 18)}' text-anchor='end' font-size='10' fill='{Purple}'>{Esc(c.DecadeAge)}</text>");
            // Ming takes precedence, so a palace that is both Ming and Body shows only 命.
            var marker = c.IsMing ? "命" : c.IsBody ? "身" : "";
            sb.Append($"<text x='{F(x + 10)}' y='{F(y + cell - 12)}' font-size='12' fill='{Enji}'>{Esc(c.Branch)} {Esc(c.PalaceName)} {Esc(marker)}</text>");
        }
        // 中央の命盤概要（6 行を 300 四方に収める）
        var mx = margin + cell;
        // The summary box starts at the inner corner of the first cell (8 + 150) and is 300
        // square, so it covers exactly the central 2×2 block of grid positions.
        var my = margin + cell;
        sb.Append($"<rect x='{F(mx)}' y='{F(my)}' width='{F(300)}' height='{F(300)}' fill='{Soft}' stroke='{Purple}' stroke-width='1.5'/>");
        string[] lines =
        [
            "氏名　" + p.HeaderLine,
            p.FiveElementClassLabel,
            p.MingLabel,
            p.BodyLabel,
            p.ZiweiLabel,
            p.DecadeDirectionLabel,
        ];
        // Six lines start 40 below the box top and step 34, so the last baseline is at 158 + 40 +
        // 170 = 368, well inside the 300-high box. Each line is cut to 24 characters plus an
        // ellipsis.
        var curY = my + 40;
        foreach (var line in lines)
        {
            sb.Append($"<text x='{F(mx + 150)}' y='{F(curY)}' text-anchor='middle' font-size='14' fill='{Ink}'>{Esc(Trunc(line, 24))}</text>");
            curY += 34;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string FortuneCurveSvg(IReadOnlyList<FortuneCurvePoint> points, string title)
    {
        // The plot band runs from y = 30 (energy 100) down to the baseline at y = 168 (energy 0),
        // giving usable = 138. Labels sit below the baseline at 186 and 200.
        const double width = 640, height = 260, padX = 40, top = 30, bottom = 168, usable = bottom - top;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='serif'>");
        sb.Append($"<text x='{F(padX)}' y='18' font-size='13' fill='{Purple}'>{Esc(title)}</text>");
        sb.Append($"<line x1='{F(padX)}' y1='{F(bottom)}' x2='{F(width - 16)}' y2='{F(bottom)}' stroke='{Line}' stroke-width='1'/>");
        // An empty series still returns a complete SVG holding just the title and the baseline.
        if (points.Count == 0)
        {
            sb.Append("</svg>");
            return sb.ToString();
        }
        // Points are spread evenly over 560 units; with 10 points, step = 560 / 9 ≈ 62.2. Max(1,
        // …) keeps a single point from dividing by zero and puts that point at padX.
        var step = (width - padX * 2) / Math.Max(1, points.Count - 1);
        // The path is collected in its own builder so the line is emitted before the dots and
        // labels, which then paint on top of it.
        var pathData = new StringBuilder();
        for (var i = 0; i < points.Count; i++)
        {
            var x = padX + i * step;
            // Energy is clamped to 0–100 before scaling, so 50 maps to 168 − 69 = 99 and
            // out-of-range values pin to the band edges.
            var y = bottom - usable * Math.Clamp(points[i].Energy, 0, 100) / 100.0;
            pathData.Append(i == 0 ? $"M{F(x)},{F(y)}" : $" L{F(x)},{F(y)}");
        }
        sb.Append($"<path d='{pathData}' fill='none' stroke='{Navy}' stroke-width='2.2'/>");
        // This second pass repeats the x/y formula of the path loop. The two must stay identical
        // or the dots drift off the line.
        for (var i = 0; i < points.Count; i++)
        {
            var pt = points[i];
            var x = padX + i * step;
            var y = bottom - usable * Math.Clamp(pt.Energy, 0, 100) / 100.0;
            // The current point is drawn larger (radius 5 instead of 3.5) and in the accent
            // colour.
            var color = pt.IsCurrent ? Enji : Navy;
            var r = pt.IsCurrent ? 5d : 3.5;
            sb.Append($"<circle cx='{F(x)}' cy='{F(y)}' r='{F(r)}' fill='{color}'/>");
            sb.Append($"<text x='{F(x)}' y='{F(bottom + 18)}' text-anchor='middle' font-size='10' fill='{Ink}'>{Esc(pt.Label)}</text>");
            sb.Append($"<text x='{F(x)}' y='{F(bottom + 32)}' text-anchor='middle' font-size='9' fill='{Purple}'>{Esc(Trunc(pt.Sub, 6))}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string CompatibilitySvg(string nameA, string nameB, IReadOnlyList<CompatibilityScoreRow> themes)
    {
        const double width = 460;
        const double barX = 90;
        const double barW = 280;
        const double rowH = 40;         // テーマ1行の高さ
        const double chartTopPad = 50;  // 「相性」タイトル文字用の余白
        const double chartBottomPad = 24;

        // Height grows with the row count: 5 themes give 50 + 200 + 24 = 274. Zero themes still
        // give a 74-high image with only the title.
        var height = chartTopPad + themes.Count * rowH + chartBottomPad;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='serif'>");
        sb.Append($"<text x='16' y='28' font-size='14' font-weight='bold' fill='{Purple}'>相性　{Esc(Trunc(nameA, 8))} × {Esc(Trunc(nameB, 8))}</text>");
        for (var i = 0; i < themes.Count; i++)
        {
            var row = themes[i];
            var y = chartTopPad + i * rowH; // テーマ行の上端
            sb.Append($"<text x='12' y='{F(y + 16)}' font-size='12' fill='{Ink}'>{Esc(Trunc(row.Theme, 5))}</text>");
            // スコアバー
            sb.Append($"<rect x='{F(barX)}' y='{F(y + 4)}' width='{F(barW)}' height='16' fill='{Soft}' stroke='{Line}' stroke-width='0.6'/>");
            // Only the bar length is clamped; a score of 75 fills 210 of the 280 units. The number
            // printed beside the bar shows the raw score, even outside 0–100.
            var w = barW * Math.Clamp(row.Score, 0, 100) / 100.0;
            sb.Append($"<rect x='{F(barX)}' y='{F(y + 4)}' width='{F(w)}' height='16' fill='{Purple}'/>");
            var scoreX = barX + barW + 8;
            sb.Append($"<text x='{F(scoreX)}' y='{F(y + 16)}' font-size='11' fill='{Ink}'>{row.Score}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>飛星盤（12 宮ノードと飛化の弧）。</summary>
    public static string FlyingStarMapSvg(FlyingStarMapModel model)
    {
        // Drawing order matters here. The ring and the arcs come first so that node circles
        // painted afterwards cover anything passing behind them and keep the labels readable.
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(MapW)} {F(MapH)}' font-family='serif'>");
        sb.Append($"<circle cx='{F(MapCx)}' cy='{F(MapCy)}' r='{F(MapRing)}' fill='none' stroke='{Line}' stroke-width='1'/>");
        // 弧（内側へ膨らませて重なりを減らす）
        foreach (var a in model.Arrows)
        {
            var (fx, fy) = MapEdgePoint(a.FromIndex, MapFromInset);
            var (tipX, tipY) = MapEdgePoint(a.ToIndex, MapToInset);
            var color = MapKindColor(a.Kind);
            // The control point is pulled toward the centre. Because MapW equals 2 × MapCx, cx =
            // MapCx + 0.32 × (chord midpoint x − MapCx), and cy works the same way with MapCy. For
            // palaces 0 and 6 the ends are (350, 135) and (350, 571), giving control (350,
            // 355.04): an almost straight chord. Arcs between nearby palaces bow inward.
            var cx = MapCx + (fx + tipX - MapW) * 0.16;
            var cy = MapCy + (fy + tipY - MapCy * 2) * 0.16;
            sb.Append($"<path d='M{F(fx)},{F(fy)} Q{F(cx)},{F(cy)} {F(tipX)},{F(tipY)}' fill='none' stroke='{color}' stroke-width='1.3' opacity='0.55'/>");
            // The head points from the control point to the tip, which for a quadratic Bézier is
            // the curve's tangent at its end.
            AppendArrowHead(sb, cx, cy, tipX, tipY, color);
        }
        // 宮ラベル
        foreach (var node in model.Nodes)
        {
            var (nx, ny) = MapPoint(node.Index, MapRing);
            var fill = node.IsMing ? Soft : "#FFFFFF";
            sb.Append($"<circle cx='{F(nx)}' cy='{F(ny)}' r='{F(MapNode)}' fill='{fill}' stroke='{Navy}' stroke-width='1.2'/>");
            sb.Append($"<text x='{F(nx)}' y='{F(ny - 3)}' text-anchor='middle' font-size='13' font-weight='bold' fill='{Enji}'>{Esc(node.Branch)}</text>");
            sb.Append($"<text x='{F(nx)}' y='{F(ny + 13)}' text-anchor='middle' font-size='9.5' fill='{Ink}'>{Esc(Trunc(node.PalaceName, 4))}</text>");
            if (node.IsMing || node.IsBody)
            {
                var mark = node.IsMing ? "命" : "身";
                sb.Append($"<text x='{F(nx)}' y='{F(ny - 20)}' text-anchor='middle' font-size='9' fill='{Purple}'>{Esc(mark)}</text>");
            }
            var anchor = MapAnchor(nx);
            // On nodes left or right of the centre line, marks move 38 units sideways (past the 34
            // radius) and away from the centre. Nodes on the vertical axis keep their marks
            // centred below.
            var marksX = nx + (anchor == "start" ? 38 : anchor == "end" ? -38 : 0);
            var marksY = ny + MapNode + 12; // ノード最下端(ny+MapNode)から下へ配置（生年四化→自化の順）
            // Birth marks come first in 12-unit steps, then self marks in 11-unit steps,
            // continuing from the same marksY.
            foreach (var m in node.BirthMarks)
            {
                sb.Append($"<text x='{F(marksX)}' y='{F(marksY)}' text-anchor='{anchor}' font-size='9.5' font-weight='bold' fill='{MapBirthColor(m)}'>{Esc(Trunc(m, 6))}</text>");
                marksY += 12;
            }
            foreach (var m in node.SelfMarks)
            {
                sb.Append($"<text x='{F(marksX)}' y='{F(marksY)}' text-anchor='{anchor}' font-size='8.5' fill='{Purple}'>{Esc(Trunc(m, 8))}</text>");
                marksY += 11;
            }
        }
        // 凡例行の高さを確保し、四種類分の色見本＋ラベル
        var legendYTop = MapH - 26;
        // With MapH 760, the heading sits at y 720 and the swatches span y 726–738. Entries step
        // 64 units, so the last one starts at x 216.
        var legendX = 24;
        sb.Append($"<text x='{F(legendX)}' y='{F(legendYTop - 14)}' font-size='10' fill='{Ink}'>凡例（弦の色＝飛化の四化種別）</text>");
        (string Label, string Color)[] legendEntries =
        [
            ("化禄", SihuaLu),
            ("化権", SihuaQuan),
            ("化科", SihuaKe),
            ("化忌", SihuaJi),
        ];
        var legendInnerX = legendX;
        foreach (var (label, color) in legendEntries)
        {
            sb.Append($"<rect x='{F(legendInnerX)}' y='{F(legendYTop - 8)}' width='12' height='12' fill='{color}'/>");
            sb.Append($"<text x='{F(legendInnerX + 16)}' y='{F(legendYTop + 2)}' font-size='9.5' fill='{Ink}'>{Esc(label)}</text>");
            legendInnerX += 64;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // ---------- 飛星盤の幾何・描画補助 ----------
    private const double MapW = 700;
    /// <summary>
    /// The canvas is 60 units taller than wide, which leaves room under the bottom node (centre y
    /// 614) for its marks and for the legend.
    /// </summary>
    private const double MapH = 760;
    private const double MapCx = 350;
    private const double MapCy = 356;
    private const double MapRing = 258;
    private const double MapNode = 34;

    private static (double X, double Y) MapPoint(int index, double radius)
    {
        // Index 0 sits at the top (−90°). Because SVG's y axis points down, each step turns 30°
        // clockwise; index 3 gives (608, 356).
        var angle = (-90 + index * 30) * Math.PI / 180.0;
        return (MapCx + radius * Math.Cos(angle), MapCy + radius * Math.Sin(angle));
    }

    /// <summary>
    /// 矢印の始端/終端を宮ノード中心から盤の中心方向へ指定値だけ寄せた点にする（弧がノード円に隠れないように）。
    /// </summary>
    private const double MapFromInset = 37;
    /// <summary>
    /// The start inset of 37 puts an arc's tail just outside the 34-radius node circle. The larger
    /// tip inset of 43 leaves a 9-unit gap in which the 7-long arrowhead sits.
    /// </summary>
    private const double MapToInset = 43;
    private static (double X, double Y) MapEdgePoint(int index, double inset)
    {
        var center = MapPoint(index, MapRing);
        var dx = MapCx - center.X;
        var dy = MapCy - center.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // When the node centre coincides with the map centre, the guard returns that centre
        // instead of dividing by zero. With MapRing fixed at 258, len is always 258, so the guard
        // is never taken.
        return len < 0.001 ? center : (center.X + dx / len * inset, center.Y + dy / len * inset);
    }

    /// <summary>
    /// 宮ラベル行の書式アンカー。中央付近の宮は中央合わせ、右側の宮は左寄せ、左側の宮は右寄せにする。
    /// </summary>
    private static string MapAnchor(double x)
    {
        // The 6-unit band means only nodes on the vertical axis (indexes 0 and 6, at x = 350) are
        // centred.
        if (x < MapCx - 6) return "end";
        if (x > MapCx + 6) return "start";
        return "middle";
    }

    private static void AppendArrowHead(StringBuilder sb, double fromX, double fromY, double tipX, double tipY, string color)
    {
        var dx = tipX - fromX;
        var dy = tipY - fromY;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001) return;
        var ux = dx / len;
        var uy = dy / len;
        // The base point sits 7 back along the direction. (px, py) is the perpendicular scaled to
        // 3.85, so the triangle is 7 long and 7.7 wide.
        var bx = tipX - ux * 7;
        var by = tipY - uy * 7;
        var px = -uy * 7 * 0.55;
        var py = ux * 7 * 0.55;
        sb.Append($"<polygon points='{F(tipX)},{F(tipY)} {F(bx + px)},{F(by + py)} {F(bx - px)},{F(by - py)}' fill='{color}'/>");
    }

    /// <summary>
    /// 四化矢印の弦の色（化禄＝緑・化権＝金・化科＝青・化忌＝赤）。
    /// </summary>
    private static string MapKindColor(string kind) => kind switch
    {
        "化禄" => SihuaLu,
        "化権" => SihuaQuan,
        "化科" => SihuaKe,
        "化忌" => SihuaJi,
        _ => Navy,
    };

    /// <summary>
    /// 生年四化の表記（「禄/権/科/忌」で終わるもの）の文字色。
    /// 同じ四色（SihuaLu/Quan/Ke/Ji）を弦・矢印先端にも使い、配色の系統を一致させる。
    /// </summary>
    private static string MapBirthColor(string mark) =>
        mark.EndsWith("禄", StringComparison.Ordinal) ? SihuaLu :
        mark.EndsWith("権", StringComparison.Ordinal) ? SihuaQuan :
        mark.EndsWith("科", StringComparison.Ordinal) ? SihuaKe :
        mark.EndsWith("忌", StringComparison.Ordinal) ? SihuaJi :
        Ink;

    /// <summary>
    /// "0.#" rounds to one decimal and drops a trailing .0, while the invariant culture keeps a dot
    /// separator in any locale. For example, 355.04 becomes "355" and 62.22 becomes "62.2".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string. Ampersands are replaced first so the entities added afterwards
    /// are not escaped twice.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Length counts UTF-16 units, and a cut string gains an ellipsis, so output can be max + 1
    /// characters. A 10-character name cut at 8 becomes 8 characters plus "…".
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
