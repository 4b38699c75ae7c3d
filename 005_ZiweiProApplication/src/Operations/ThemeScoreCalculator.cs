/*
 * Turns a chart's decade and annual 四化 entries into one score per theme and year. Compute orders
 * the annual rows and normalizes each theme's palace names. For each year it finds the covering
 * decade, keeps only the entries that fall in those palaces, and hands both match lists to
 * BuildScore. ComputeCompatibilityOverlap runs Compute on two charts for the relationship theme
 * and merges the two scores of each year both charts share. BuildProfile describes a theme's
 * palaces from the birth chart alone, and ZiweiBranding holds a separate default profile.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Operations;

public static class ThemeScoreCalculator
{
    // Score levels
    public const int LevelNormal = 0;
    /// <summary>
    /// Rising and Strong must stay 1 and 2. BuildScore passes the count of layers with matches
    /// (decade, annual) straight through as the level. Adjust, at 3, sits outside that 0–2 range,
    /// so it cannot be confused with a layer count.
    /// </summary>
    public const int LevelRising = 1;
    public const int LevelStrong = 2;
    public const int LevelAdjust = 3;

    public const string DisclaimerText = "流れの目安であり、出来事を断定するものではありません。";

    public const string HealthDisclaimerText = "体調を整えたい年・生活で気をつけたい傾向の目安です。病名・体の部位・発症時期を示すものではありません。";

    public const string RelationshipDisclaimerText = "関係が動きやすい年の目安です。婚期・出産の時期を断定するものではありません。";

    public const string MovingDisclaimerText = "住まい・移動の動きが出やすい時期の目安です。紫微斗数では方位までは判定しません（方位が出せるのは九星気学です）。";

    public const string NoMovementRowMark = "※";

    /// <summary>
    /// The footnote starts with the same mark as NoMovementRowMark, so change the two together.
    /// </summary>
    public const string NoMovementRowFootnote = "※ 印のテーマは、この期間に大きな動きが見られません。";

    /// <summary>
    /// This is the default theme list for Compute, and its order is the order in which the result
    /// rows are grouped.
    /// </summary>
    public static readonly IReadOnlyList<ThemeKind> AllThemes =
    [
        ThemeKind.Overall,
        ThemeKind.Wealth,
        ThemeKind.Health,
        ThemeKind.Relationship,
        ThemeKind.Career,
        ThemeKind.Moving,
    ];

    /// <summary>
    /// Only these six themes have names, so the indexer in DisplayName throws KeyNotFoundException
    /// for any other ThemeKind value.
    /// </summary>
    private static readonly IReadOnlyDictionary<ThemeKind, string> DisplayNames =
        new Dictionary<ThemeKind, string>
        {
            [ThemeKind.Overall] = "総合運",
            [ThemeKind.Wealth] = "金運",
            [ThemeKind.Health] = "健康・体調",
            [ThemeKind.Relationship] = "恋愛・結婚",
            [ThemeKind.Career] = "仕事・転職",
            [ThemeKind.Moving] = "住まい・移動",
        };

    // Theme → palaces scanned for 四化 entries (normalized names; see NormalizePalaceName).
    private static readonly IReadOnlyDictionary<ThemeKind, string[]> ThemePalaces =
        new Dictionary<ThemeKind, string[]>
        {
            [ThemeKind.Overall] = ["命宮"],
            [ThemeKind.Wealth] = ["財帛宮", "官禄宮"],
            [ThemeKind.Health] = ["疾厄宮", "命宮"],
            [ThemeKind.Relationship] = ["夫妻宮", "子女宮"],
            [ThemeKind.Career] = ["官禄宮", "遷移宮"],
            [ThemeKind.Moving] = ["遷移宮", "田宅宮"],
        };

    /// <summary>
    /// An empty list returns false, so a period with no scores is never reported as "no movement".
    /// </summary>
    public static bool IsAllNormal(IReadOnlyList<ThemeYearScore> scores)
        => scores.Count > 0 && scores.All(s => s.Level == LevelNormal);

    public static string NoMovementNoticeText(string themeLabel)
        => "この期間、" + themeLabel + "に大きな動きは見られません。";

    // Palace names may come in variant spellings (事業宮 for 官禄宮; 奴僕宮 or 僕役宮
    // for 交友宮). Normalize both sides' palace names to one spelling before matching.
    private static string NormalizePalaceName(string palace) => palace switch
    {
        "事業宮" => "官禄宮",
        "奴僕宮" or "僕役宮" => "交友宮",
        _ => palace,
    };

    public static string DisplayName(ThemeKind theme) => DisplayNames[theme];

    public static IReadOnlyList<string> PalacesFor(ThemeKind theme) => ThemePalaces[theme];

    /// <summary>
    /// Results are grouped by theme and then by ascending year. For example, two themes over three
    /// years give six rows.
    /// </summary>
    public static IReadOnlyList<ThemeYearScore> Compute(
        ZiweiChart chart,
        IReadOnlyList<AnnualRow> annuals,
        IReadOnlyList<ThemeKind>? themes = null)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(annuals);
        // A null themes argument means all six themes in AllThemes order.
        themes ??= AllThemes;

        // OrderBy is a stable sort, so duplicate years keep their input order and each produces
        // its own row.
        var orderedAnnuals = annuals.OrderBy(a => a.Year).ToList();
        var results = new List<ThemeYearScore>(themes.Count * orderedAnnuals.Count);

        foreach (var theme in themes)
        {
            // Target names are normalized here once. Entry names are normalized in
            // MatchesInPalaces, so either spelling matches on both sides.
            var targetNames = ThemePalaces[theme]
                .Select(NormalizePalaceName)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var annual in orderedAnnuals)
            {
                // A year earlier than every decade's start year has no covering decade, so only
                // its annual layer can score.
                var covering = FindCoveringDecade(chart, annual.Year);
                var decadeMatches = covering is null
                    ? Array.Empty<SihuaEntry>()
                    : MatchesInPalaces(covering.Transformations, targetNames);
                var annualMatches = MatchesInPalaces(annual.FlowTransformations, targetNames);

                results.Add(BuildScore(theme, annual.Year, decadeMatches, annualMatches));
            }
        }

        return results;
    }

    // Same inputs the theme calendar uses; a single consistent metric over both.
    public static IReadOnlyList<ThemeYearScore> ComputeCompatibilityOverlap(
        ZiweiChart chartA, IReadOnlyList<AnnualRow> annualsA, string labelA,
        ZiweiChart chartB, IReadOnlyList<AnnualRow> annualsB, string labelB)
    {
        ArgumentNullException.ThrowIfNull(chartA);
        ArgumentNullException.ThrowIfNull(annualsA);
        ArgumentNullException.ThrowIfNull(chartB);
        ArgumentNullException.ThrowIfNull(annualsB);
        ArgumentNullException.ThrowIfNull(labelA);
        ArgumentNullException.ThrowIfNull(labelB);

        // ToDictionary throws ArgumentException if either annual list repeats a year.
        var a = Compute(chartA, annualsA, [ThemeKind.Relationship]).ToDictionary(s => s.Year);
        var b = Compute(chartB, annualsB, [ThemeKind.Relationship]).ToDictionary(s => s.Year);
        // Only years present in both lists survive; a year that only one chart has is dropped
        // without a row.
        var sharedYears = annualsA
            .Select(x => x.Year)
            .Where(b.ContainsKey)
            .OrderBy(y => y)
            .ToList();

        var rows = new List<ThemeYearScore>(sharedYears.Count);
        foreach (var year in sharedYears)
        {
            rows.Add(BuildOverlapScore(year, a[year], b[year], labelA, labelB));
        }

        return rows;
    }

    private static ThemeYearScore BuildOverlapScore(
        int year, ThemeYearScore a, ThemeYearScore b, string labelA, string labelB)
    {
        // A level of LevelAdjust is the only sign of a 化忌 hit, because BuildScore returns that
        // level whenever it finds one.
        var aJi = a.Level == LevelAdjust;
        var bJi = b.Level == LevelAdjust;

        if (aJi && bJi)
        {
            return new ThemeYearScore(
                ThemeKind.Relationship,
                year,
                LevelAdjust,
                ReasonCode: "BOTH_JI;A:" + a.ReasonCode + ";B:" + b.ReasonCode,
                ReasonText: $"{labelA}様・{labelB}様の双方が整えたい時期に重なります（{labelA}様: {a.ReasonText} / {labelB}様: {b.ReasonText}）");
        }

        // A 化忌 side counts as -1 and any other side counts as its level. One 化忌 with Normal gives
        // -1, which maps to Adjust. One 化忌 with Rising gives 0, which maps to Normal. Without 化忌,
        // Rising and Rising give 2, which maps to Strong, and Strong and Strong give 4, which
        // falls to the default arm, Strong.
        var combined = (aJi ? -1 : a.Level) + (bJi ? -1 : b.Level);
        var level = combined switch
        {
            -1 => LevelAdjust,
            0 => LevelNormal,
            1 => LevelRising,
            _ => LevelStrong,
        };

        if (aJi || bJi)
        {
            // j is the 化忌 side and n is the other side, and the two labels follow the same choice
            // so the text names the right person.
            var j = aJi ? a : b;
            var n = aJi ? b : a;
            var jLabel = aJi ? labelA : labelB;
            var nLabel = aJi ? labelB : labelA;
            var reasonCode = "ONE_JI;A:" + a.ReasonCode + ";B:" + b.ReasonCode;
            // The wording depends on whether the non-化忌 side has its own movement (level above 0).
            var reasonText = n.Level > 0
                ? $"{jLabel}様に整えたい兆しがある一方、{nLabel}様は恋愛・結婚運に動きが見られ、整えたい面と動きやすい面が同時に出やすい年です（{jLabel}様: {j.ReasonText} / {nLabel}様: {n.ReasonText}）"
                : $"{jLabel}様の側に負荷が寄りやすい年です（{jLabel}様: {j.ReasonText}）。{nLabel}様はこの年、恋愛・結婚運に目立った四化の重なりが見られません。";

            return new ThemeYearScore(
                ThemeKind.Relationship,
                year,
                level,
                ReasonCode: reasonCode,
                ReasonText: reasonText);
        }
        else
        {
            // Only partners whose level is above 0 are named as active. If neither is, the text
            // reports an ordinary year for both.
            var active = new List<string>();
            if (a.Level > 0)
            {
                active.Add(labelA);
            }

            if (b.Level > 0)
            {
                active.Add(labelB);
            }

            var reasonCode = "A:" + a.ReasonCode + ";B:" + b.ReasonCode;
            var reasonText = active.Count == 0
                ? $"{labelA}様・{labelB}様とも、この年は恋愛・結婚運に目立った四化の重なりが見られず、平常運です。"
                : $"{string.Join("・", active)}様の恋愛・結婚運が動きやすい年です（{labelA}様: {a.ReasonText} {labelB}様: {b.ReasonText}）";

            return new ThemeYearScore(
                ThemeKind.Relationship,
                year,
                level,
                ReasonCode: reasonCode,
                ReasonText: reasonText);
        }
    }

    // Profile of the palace(s) belonging to a life theme (they may span two branches,
    // e.g. 財帛宮 and 官禄宮) — what places the theme in this chart.
    public static ThemeProfile BuildProfile(ZiweiChart chart, ThemeKind theme)
    {
        ArgumentNullException.ThrowIfNull(chart);

        var targetNames = PalacesFor(theme)
            .Select(NormalizePalaceName)
            .ToHashSet(StringComparer.Ordinal);

        // Chart palace names are normalized only for matching. The label keeps the chart's own
        // spelling.
        var targets = chart.Palaces
            .Where(p => targetNames.Contains(NormalizePalaceName(p.Name)))
            .ToList();

        var palaceLabel = targets.Count == 0
            ? "該当宮なし"
            : string.Join("・", targets.Select(p => p.Name + "（" + ZiweiCodes.Kanji(p.Branch) + "）"));

        // Distinct removes a star listed under both target palaces; "無主星" means neither palace has
        // a major star.
        var starNames = targets.SelectMany(p => p.MajorStars).Select(s => s.Label).ToList();
        var majorStarsText = starNames.Count == 0 ? "無主星" : string.Join("・", starNames.Distinct());

        var branches = targets.Select(p => p.Branch).ToHashSet();
        // Birth transformations are matched by branch, not by palace name, so they need no name
        // normalization.
        var matched = chart.BirthTransformations.Where(t => branches.Contains(t.Branch)).ToList();
        var birthSihuaText = matched.Count == 0
            ? "生年四化の該当なし"
            : string.Join("・", matched.Select(t => $"{t.StarName}{t.Kind}（{t.PalaceName}）"));

        var summaryText =
            $"{DisplayName(theme)}に関わる宮は{palaceLabel}です。主星は{majorStarsText}。生年四化は{birthSihuaText}です。";

        return new ThemeProfile(PalaceLabel: palaceLabel, MajorStarsText: majorStarsText, BirthSihuaText: birthSihuaText, SummaryText: summaryText);
    }

    public sealed record ThemeProfile(string PalaceLabel, string MajorStarsText, string BirthSihuaText, string SummaryText);

    // The covering decade = the latest one that has started by the given year.
    private static DecadeRow? FindCoveringDecade(ZiweiChart chart, int year)
        => chart.Decades
            .Where(d => d.StartYear <= year)
            .OrderByDescending(d => d.StartYear)
            .FirstOrDefault();

    /// <summary>
    /// The palaces set must already hold normalized names; only the entry side is normalized here.
    /// </summary>
    private static IReadOnlyList<SihuaEntry> MatchesInPalaces(
        IReadOnlyList<SihuaEntry> entries, HashSet<string> palaces)
        => entries.Where(e => palaces.Contains(NormalizePalaceName(e.PalaceName))).ToList();

    private static ThemeYearScore BuildScore(
        ThemeKind theme, int year,
        IReadOnlyList<SihuaEntry> decadeMatches, IReadOnlyList<SihuaEntry> annualMatches)
    {
        // Scope is the Japanese label used in ReasonText, and Kind is the code prefix used in
        // ReasonCode.
        var layers = new (string Scope, string Kind, IReadOnlyList<SihuaEntry> Matches)[]
        {
            ("大限", "DECADE", decadeMatches),
            ("流年", "ANNUAL", annualMatches),
        };

        // A 化忌 hit (either layer) always outranks 上昇 — no score dilution.
        var jiMarks = layers
            .SelectMany(l => l.Matches.Where(m => m.Kind == SihuaKind.化忌)
                .Select(m => (l.Scope, l.Kind, m)))
            .ToList();

        // When any 化忌 is found, every other match is left out of both code and text. For example,
        // decade 化忌 plus an annual hit of another kind gives the code "DECADE:化忌" only.
        if (jiMarks.Count > 0)
        {
            var codeParts = jiMarks.Select(h => $"{h.Kind}:化忌");
            var code = string.Join(";", codeParts);

            var textParts = jiMarks.Select(h => $"{h.Scope}で{h.m.PalaceName}に化忌");
            var text = string.Join("、", textParts) + "。整えたい時期です。";

            return new ThemeYearScore(theme, year, LevelAdjust, code, text);
        }

        // The level counts layers, not entries. Two annual matches and no decade match give level
        // 1, while one match in each layer gives level 2.
        var withMatches = layers.Where(l => l.Matches.Count > 0).ToList();
        var hitLayers = withMatches.Count;
        var reasonCode = withMatches.Count == 0
            ? "NONE"
            : string.Join(";", withMatches.SelectMany(l => l.Matches.Select(m => $"{l.Kind}:{m.Kind}")));
        var reasonText = withMatches.Count == 0
            ? "この年は目立った四化の重なりが見られず、平常運です。"
            : string.Join("、", withMatches.SelectMany(l => l.Matches.Select(m => $"{l.Scope}で{m.PalaceName}に{m.Kind}"))) + "。";

        return new ThemeYearScore(theme, year, hitLayers, reasonCode, reasonText);
    }
}

/// <summary>
/// DefaultProfile is created once when the type initializes, and the same instance is returned on
/// every access.
/// </summary>
public static class ZiweiBranding
{
    public static FortuneKit.Application.Operations.PractitionerProfile DefaultProfile { get; } =
        new("紫微斗数プロ鑑定", "", "", "#5A3FA0", "紫", "本鑑定は紫微斗数に基づく傾向の整理です。医療・法律・投資など専門的な判断の代替ではありません。");
}
