/*
 * Reshapes a finished chart into header labels, table rows, grid cells for the twelve outer
 * palaces, and two luck curves for display. All of this is computed once in the constructor and
 * exposed through read-only properties. The "current" decade and year are judged against the
 * calendar year read at construction. The constructor computes an age as the year difference plus
 * one; a decade is current when that age falls within its inclusive start and end ages, and a year
 * is current when it equals this year. Grid positions come from the static branch-to-cell table,
 * and the curve heights come from two clamped scoring helpers. Because everything is computed
 * once, the marks do not change if the year turns over while the presenter is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Models;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>紫微命盤の <see cref="ZiweiChart"/> を描画用の行・アイテムへ変換するプレゼンタ。</summary>
/// <remarks>
/// 入力（盤の生成）はコア ＋ アプリ層の責務で、ここでは完成済みの命盤を整形するのみとする。
/// </remarks>
public sealed class ChartPresenter
{
    /// <summary>寅宮を左下とする 4×4 の格子（外周 12 宮）上の各宮の位置（行・列）。</summary>
    private static readonly Dictionary<EarthBranch, (int Row, int Col)> BranchCell = new()
    {
        [EarthBranch.巳]   = (0, 0), [EarthBranch.午]   = (0, 1), [EarthBranch.未]  = (0, 2), [EarthBranch.申] = (0, 3),
        [EarthBranch.辰] = (1, 0), [EarthBranch.酉]  = (1, 3),
        [EarthBranch.卯]  = (2, 0), [EarthBranch.戌]   = (2, 3),
        [EarthBranch.寅]  = (3, 0), [EarthBranch.丑] = (3, 1), [EarthBranch.子]   = (3, 2), [EarthBranch.亥]  = (3, 3),
    };

    /// <summary>
    /// The chart must already be complete, since every label, row, cell and curve is derived from
    /// it here and none is recomputed later.
    /// </summary>
    public ChartPresenter(ZiweiChart chart)
    {
        Chart = chart;
        var input = chart.Input;

        HeaderLine = $"{input.DisplayName} 様（{input.BirthDate:yyyy/MM/dd} {input.BirthTime:HH:mm}・{GenderLabel(input.Gender)}）";
        LunarLabel = "旧暦 " + chart.Lunar.Format();
        FiveElementClassLabel = "五行局 " + chart.FiveElementClass;
        MingLabel = $"命宮 {ZiweiCodes.Kanji(chart.MingBranch)}（{chart.MingPalace.StemBranch}）";
        BodyLabel = "身宮 " + ZiweiCodes.Kanji(chart.BodyBranch);
        ZiweiLabel = "紫微在 " + ZiweiCodes.Kanji(chart.ZiweiBranch);
        LifeMasterLabel = "命主 " + chart.LifeMaster;
        BodyMasterLabel = "身主 " + chart.BodyMaster;
        RuleSetLabel = chart.Profile.DisplayName;
        MasterVersion = chart.MasterVersion;
        EffectiveTimeNote = chart.EffectiveTimeNote;
        // Any direction value other than Forward or Reverse shows a dash, so an unset direction
        // still renders.
        DecadeDirectionLabel = chart.DecadeDirection switch
        {
            LuckDirection.Forward => "大限：順行",
            LuckDirection.Backward => "大限：逆行",
            _ => "大限：—",
        };
        // If there are no warnings, this is an empty string.
        WarningsText = string.Join("\n", chart.Warnings);

        // The clock is read only once, so the decade, annual and curve marks all agree on the same
        // year.
        var thisYear = DateTime.Now.Year;
        // The age counts the birth year as age 1; for example, a 1990 birth gives 36 in 2025. The
        // clamp turns a birth year after the current year into 0 instead of a negative age.
        var currentAge = Math.Max(0, thisYear - input.BirthDate.Year + 1);

        // One row per palace, in the chart's own palace order; a palace that is both the life and
        // body palace gets the marker "命・身".
        PalaceRows = chart.Palaces.Select(p => new PalaceRow(
            p.Name, p.AltName, ZiweiCodes.Kanji(p.Branch), p.StemBranch,
            string.Join("・", p.MajorStars.Select(StarLabel)),
            string.Join("・", p.MinorStars.Select(StarLabel)),
            $"{p.DecadeStartAge}〜{p.DecadeEndAge}歳",
            MarkerOf(p, chart), p.TwelveStage, p.BoshiStar)).ToArray();

        // The table is flattened to one row per major star, ordered by palace and then by the
        // star's position within its palace.
        MajorStarRows = chart.Palaces
            .SelectMany(p => p.MajorStars.Select(s => new MajorStarRow(
                s.Name, p.Name, ZiweiCodes.Kanji(p.Branch),
                BrightnessLabel(s.Brightness),
                s.Transformation == SihuaKind.None ? "—" : s.Transformation.ToString())))
            .ToArray();

        SihuaRows = chart.BirthTransformations
            .Select(s => new SihuaRow(s.Kind.ToString(), s.StarName, s.PalaceName, ZiweiCodes.Kanji(s.Branch)))
            .ToArray();

        // The age bounds are inclusive at both ends. The transformation column joins each star
        // name directly with its kind name, or shows a dash when the list is empty.
        DecadeRows = chart.Decades.Select(d => new DecadeViewRow(
            $"{d.StartAge}〜{d.EndAge}歳",
            $"{d.StartYear}年〜",
            d.PalaceName, ZiweiCodes.Kanji(d.Branch),
            d.Note,
            IsCurrent: currentAge >= d.StartAge && currentAge <= d.EndAge,
            Transformations: d.Transformations.Count == 0 ? "—"
                : string.Join("・", d.Transformations.Select(t => $"{t.StarName}{t.Kind}")))).ToArray();

        AnnualRows = chart.Annuals.Select(a => new AnnualFortuneRow(
            $"{a.Year}年", $"{a.Age}歳", ZiweiCodes.Kanji(a.Branch), a.PalaceName,
            a.FlowTransformations.Count == 0 ? "—"
                : string.Join("・", a.FlowTransformations.Select(t => $"{t.StarName}{t.Kind}")),
            a.Note,
            IsCurrent: a.Year == thisYear)).ToArray();

        // 外周 12 宮の格子セル。
        PalaceCells = chart.Palaces
            .Where(p => BranchCell.ContainsKey(p.Branch))
            .Select(p =>
            {
                // The Where above guarantees the branch is in the table, so this lookup cannot
                // throw.
                var (row, col) = BranchCell[p.Branch];
                // The first decade on the same branch is used; if none exists, the cell is simply
                // not marked as the current decade.
                var decade = chart.Decades.FirstOrDefault(d => d.Branch == p.Branch);
                var isCurrentDecade = decade is not null && currentAge >= decade.StartAge && currentAge <= decade.EndAge;
                return new PalaceCell(
                    GridRow: row, GridCol: col,
                    PalaceName: p.Name, AltName: p.AltName,
                    Branch: ZiweiCodes.Kanji(p.Branch), StemBranch: p.StemBranch,
                    MajorStars: string.Join(" ", p.MajorStars.Select(StarLabel)),
                    MinorStars: string.Join(" ", p.MinorStars.Select(s => s.Name)),
                    Sihua: string.Join(" ", p.AllStars.Where(s => s.Transformation != SihuaKind.None)
                        .Select(s => s.Name + TransformShort(s.Transformation))),
                    Brightness: string.Join(" ", p.MajorStars.Where(s => s.Brightness != StarBrightness.Unknown)
                        .Select(s => s.Name + BrightnessLabel(s.Brightness))),
                    $"{p.DecadeStartAge}-{p.DecadeEndAge}",
                    IsMing: p.Branch == chart.MingBranch,
                    IsBody: p.Branch == chart.BodyBranch,
                    IsCurrentDecade: isCurrentDecade,
                    SelfTransform: p.SelfTransformLabel);
            }).ToArray();

        GejuRows = chart.Patterns.Select(g => new GejuRow(g.Name, g.Detail)).ToArray();

        FlyingRows = chart.FlyingTransforms.Select(f => new FlyingRow(
            f.FromPalace + "（" + ZiweiCodes.Kanji(f.FromBranch) + "）",
            f.Kind.ToString(),
            f.StarName,
            f.ToPalace + "（" + ZiweiCodes.Kanji(f.ToBranch) + "）")).ToArray();

        // Each decade's height is scored from the palace on its branch, so two decades on one
        // branch would get equal scores.
        DecadeCurve = chart.Decades.Select(d =>
        {
            var palace = chart.PalaceAt(d.Branch);
            var score = ActivityScore(palace);
            var isCurrent = currentAge >= d.StartAge && currentAge <= d.EndAge;
            return new FortuneCurvePoint($"{d.StartAge}-{d.EndAge}", d.PalaceName, score, isCurrent);
        }).ToArray();

        AnnualCurve = chart.Annuals.Select(a =>
        {
            var score = AnnualActivity(chart, a);
            return new FortuneCurvePoint($"{a.Year}", a.PalaceName, score, a.Year == thisYear);
        }).ToArray();

        FlyingStarMap = FlyingStarMapBuilder.Build(chart);
    }

    public ZiweiChart Chart { get; }
    public string HeaderLine { get; }
    public string LunarLabel { get; }
    public string FiveElementClassLabel { get; }
    public string MingLabel { get; }
    public string BodyLabel { get; }
    public string ZiweiLabel { get; }
    public string LifeMasterLabel { get; }
    public string BodyMasterLabel { get; }
    public string RuleSetLabel { get; }
    public string MasterVersion { get; }
    public string EffectiveTimeNote { get; }
    public string DecadeDirectionLabel { get; }
    public string WarningsText { get; }
    /// <summary>
    /// This reads the chart's warning list directly rather than the joined text.
    /// </summary>
    public bool HasWarnings => Chart.Warnings.Count > 0;
    public IReadOnlyList<PalaceRow> PalaceRows { get; }
    public IReadOnlyList<MajorStarRow> MajorStarRows { get; }
    public IReadOnlyList<SihuaRow> SihuaRows { get; }
    public IReadOnlyList<DecadeViewRow> DecadeRows { get; }
    public IReadOnlyList<AnnualFortuneRow> AnnualRows { get; }
    /// <summary>外周 12 宮のセル列。</summary>
    public IReadOnlyList<PalaceCell> PalaceCells { get; }
    public IReadOnlyList<FortuneCurvePoint> DecadeCurve { get; }
    public IReadOnlyList<FortuneCurvePoint> AnnualCurve { get; }
    public IReadOnlyList<GejuRow> GejuRows { get; }
    public IReadOnlyList<FlyingRow> FlyingRows { get; }
    public FlyingStarMapModel FlyingStarMap { get; }
    /// <summary>
    /// Both flags let the view hide empty sections without counting the rows itself.
    /// </summary>
    public bool HasGeju => GejuRows.Count > 0;
    public bool HasFlying => FlyingRows.Count > 0;
    /// <summary>折り畳まれた要約表示用<br/>例：「月朗天門／府相朝垣／天府朝垣」。</summary>
    public string GejuSummary => GejuRows.Count == 0
        ? "該当する名格は検出されませんでした。"
        : string.Join("／", GejuRows.Select(g => g.Name));

    /// <summary>
    /// Major stars weigh 18, minor stars 6, and any transformed star 12. For example, 2 major, 3
    /// minor and 1 transformation give 36+18+12=66. An empty palace scores 0 and is raised to the
    /// floor of 8.
    /// </summary>
    private static int ActivityScore(Palace palace) =>
        Math.Clamp(palace.MajorStars.Count * 18
                   + palace.MinorStars.Count * 6
                   + palace.AllStars.Count(s => s.Transformation != SihuaKind.None) * 12, 8, 100);

    /// <summary>流年の相対スコア（10–100）。当該宮に入る流年四化を化忌=−12、それ以外=+12 として加える。</summary>
    private static int AnnualActivity(ZiweiChart chart, AnnualRow a)
    {
        var palace = chart.PalaceAt(a.Branch);
        // There is a base of 30 plus weights per star. For example, 1 major and 2 minor stars give
        // 30+14+10=54.
        var score = 30 + palace.MajorStars.Count * 14 + palace.MinorStars.Count * 5;
        // Only flow transformations landing on the year's own branch count. In the example above,
        // one Ji landing there lowers the score to 42, and one Lu raises it to 66.
        foreach (var sihua in a.FlowTransformations.Where(t => t.Branch == a.Branch))
        {
            if (sihua.Kind == SihuaKind.化忌) score -= 12;
            else score += 12;
        }
        return Math.Clamp(score, 10, 100);
    }

    private static string StarLabel(Star s) => s.Label;

    /// <summary>宮のしるし（命宮・身宮）。</summary>
    private static string MarkerOf(Palace p, ZiweiChart chart)
    {
        // Markers are added in a fixed order, life before body. A palace that is neither gets an
        // empty string.
        var markers = new List<string>();
        if (p.Branch == chart.MingBranch) markers.Add("命");
        if (p.Branch == chart.BodyBranch) markers.Add("身");
        return string.Join("・", markers);
    }

    /// <summary>星曜の廟旺得利（強弱）表示。</summary>
    public static string BrightnessLabel(StarBrightness b) => b switch
    {
        StarBrightness.廟 or StarBrightness.旺 or StarBrightness.得 => "強",
        StarBrightness.利 or StarBrightness.平 => "中",
        StarBrightness.陥 or StarBrightness.不 => "弱",
        _ => "—",
    };

    /// <summary>
    /// None and any other kind give an empty suffix, so the star name appears alone.
    /// </summary>
    private static string TransformShort(SihuaKind kind) => kind switch
    {
        SihuaKind.化禄 => "[禄]",
        SihuaKind.化権 => "[権]",
        SihuaKind.化科 => "[科]",
        SihuaKind.化忌 => "[忌]",
        _ => "",
    };

    /// <summary>
    /// Every value other than Male and Female falls through to the unspecified label.
    /// </summary>
    private static string GenderLabel(FortuneKit.Domain.Gender gender) => gender switch
    {
        FortuneKit.Domain.Gender.Male => "男性",
        FortuneKit.Domain.Gender.Female => "女性",
        _ => "性別未指定",
    };
}
