/*
 * Keeps one ordered label/value table per chart-rule axis, with generic helpers that list labels,
 * turn a value into its label, and turn a label back into its value. Both lookups fall back to the
 * first table entry, so entry order decides the default.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Presentation.Models;

/// <summary>
/// ルールセット6軸の表示ラベル ⇄ 値の対応（編集ポップアップの選択肢／棚卸し表示／主盤適用の共用）。
/// </summary>
public static class RuleSetAxisLabels
{
    /// <summary>
    /// Labels in a table must be distinct, because Parse takes the first exact text match.
    /// </summary>
    public static readonly (string Label, YearBoundaryMode Value)[] YearBoundary =
    [
        ("旧正月で年干支を切替（標準・多数派）", YearBoundaryMode.LunarNewYear),
        ("立春で切替（四柱推命と暦整合）", YearBoundaryMode.Lichun),
    ];

    public static readonly (string Label, GengSihuaMode Value)[] GengSihua =
    [
        ("飛星派（化科=太陰・化忌=天同／標準）", GengSihuaMode.Feixing),
        ("中州派 陸斌兆伝（化科=天同・化忌=太陰）", GengSihuaMode.ZhongzhouLu),
        ("王亭之系（化科=天府・化忌=天同）", GengSihuaMode.WangTingzhi),
        ("北派系（化科=天同・化忌=天相）", GengSihuaMode.North),
    ];

    public static readonly (string Label, FuBiSihuaMode Value)[] FuBiSihua =
    [
        ("左輔・右弼の化科を立てる（標準）", FuBiSihuaMode.Enabled),
        ("輔弼は不化科（中州派）", FuBiSihuaMode.Disabled),
    ];

    public static readonly (string Label, NightZiMode Value)[] NightZi =
    [
        ("夜子時は当日扱い（標準）", NightZiMode.SameDay),
        ("夜子時は翌日扱い", NightZiMode.NextDay),
    ];

    public static readonly (string Label, LeapMonthMode Value)[] LeapMonth =
    [
        ("閏月は15日で前後に分ける（標準）", LeapMonthMode.Split15),
        ("閏月を当月として扱う", LeapMonthMode.AsCurrent),
        ("閏月を翌月として扱う", LeapMonthMode.AsNext),
    ];

    public static readonly (string Label, TrueSolarTimeMode Value)[] TrueSolarTime =
    [
        ("真太陽時補正なし（標準時で時辰判定）", TrueSolarTimeMode.Off),
        ("出生地経度で真太陽時へ補正", TrueSolarTimeMode.On),
    ];

    public static readonly (string Label, FireBellDirectionMode Value)[] FireBellDirection =
    [
        ("火星・鈴星は順行で統一（標準）", FireBellDirectionMode.ForwardUnified),
        ("陽男陰女=順行／陰男陽女=逆行", FireBellDirectionMode.YinYangGender),
    ];

    public static readonly (string Label, BrightnessTableMode Value)[] BrightnessTable =
    [
        ("廟旺利陥を表示（iztro準拠・標準）", BrightnessTableMode.IztroStandard),
        ("強弱を表示しない", BrightnessTableMode.None),
    ];

    public static readonly (string Label, PalaceNamingMode Value)[] PalaceNaming =
    [
        ("交友宮・官禄宮（現代台湾系・標準）", PalaceNamingMode.Modern),
        ("奴僕宮・事業宮（古典寄り）", PalaceNamingMode.Classic),
    ];

    /// <summary>
    /// Copies labels in table order, so a list index lines up with the same table entry.
    /// </summary>
    public static IReadOnlyList<string> Labels<T>((string Label, T Value)[] axis) => axis.Select(a => a.Label).ToArray();

    /// <summary>
    /// When nothing matches, FirstOrDefault yields a default tuple whose Label is null, so the
    /// first entry's label is used instead. An empty table throws here.
    /// </summary>
    public static string LabelOf<T>((string Label, T Value)[] axis, T value) =>
        axis.FirstOrDefault(a => a.Value!.Equals(value)).Label ?? axis[0].Label;

    public static T Parse<T>((string Label, T Value)[] axis, string label)
    {
        var hit = axis.FirstOrDefault(a => a.Label == label);
        // A null Label can only come from the default tuple, so unknown text falls back to the
        // first value; for example, an unrecognised NightZi label yields SameDay.
        return hit.Label is null ? axis[0].Value : hit.Value;
    }
}
