/*
 * Builds a birth chart and reading text from a request, and compares charts across all rule sets.
 * ComputeChart resolves the rule set by ID, builds a BirthProfile from the request and runs the
 * engine with that rule set's profile. Execute and CompareAllRuleSets both go through
 * ComputeChart, so every chart is computed the same way. CompareAllRuleSets recomputes the chart
 * once per catalog entry and compares each one with the first chart that succeeded.
 */
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Rulesets;

namespace ZiweiPro.Application.Readings;

public sealed class ExecuteReadingUseCase
{
    private readonly IZiweiCalculationEngine _engine;
    private readonly IRuleSetCatalog _rulesets;
    private readonly IProfessionalReadingTextGenerator _textGenerator;

    public ExecuteReadingUseCase(IZiweiCalculationEngine engine, IRuleSetCatalog rulesets, IProfessionalReadingTextGenerator textGenerator)
    {
        _engine = engine;
        _rulesets = rulesets;
        _textGenerator = textGenerator;
    }

    public ZiweiChart ComputeChart(ReadingRequest request)
    {
        var ruleSet = _rulesets.GetRequired(request.RuleSetId);
        var birthProfile = new BirthProfile(request.DisplayName, request.BirthDate, request.BirthTime, request.Gender, request.BirthLongitudeDegrees);
        return _engine.Calculate(birthProfile, ruleSet.Profile);
    }

    public ReadingOutput Execute(ReadingRequest request)
    {
        // The rule set is looked up here only for its display name; ComputeChart looks it up again
        // to get its profile.
        var ruleSet = _rulesets.GetRequired(request.RuleSetId);
        var chart = ComputeChart(request);
        var readingText = _textGenerator.Generate(chart, request.Theme);

        return new ReadingOutput(chart, ruleSet.DisplayName, readingText);
    }

    /// <summary>ルールセットを順送りにして命盤を算出し、比較タブ用のスナップショット列を作る。
    /// 個別要素（命宮地支・五行局・紫微の位置・生年四化）＋ 命宮の主星・紫微×命宮の「配置の
    /// 組み合わせ意味」を並べ、先頭行（基準）からの差分（異なる要素）を併記する。</summary>
    public IReadOnlyList<RuleSetComparisonRowDto> CompareAllRuleSets(ReadingRequest baseRequest)
    {
        var rows = new List<RuleSetComparisonRowDto>();
        ZiweiChart? baseline = null;
        foreach (var descriptor in _rulesets.GetAll())
        {
            ZiweiChart chart;
            // Any exception from lookup or calculation skips that rule set, so it gets no row and
            // cannot become the baseline.
            try { chart = ComputeChart(baseRequest with { RuleSetId = descriptor.RuleSetId }); }
            catch { continue; }

            var mingPalaceLabel = ZiweiCodes.Kanji(chart.MingBranch) + "宮";
            var mingMajorStars = chart.MingPalace.MajorStars.Count == 0
                ? "無主星"
                : string.Join("・", chart.MingPalace.MajorStars.Select(s => s.Name));
            var ziweiMingSummary = "紫微＝" + ZiweiCodes.Kanji(chart.ZiweiBranch) + "宮／命宮の主星＝" + mingMajorStars;
            var sihuaSummary = chart.BirthTransformations.Count == 0
                ? "なし"
                : string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"));

            // Compares four elements with the baseline. The birth transformations are compared as
            // joined strings, so their order counts as well as their content. Example: if only the
            // Ming branch differs, the memo is "差分: 命宮". A different Ziwei branch is reported as
            // "主星配置".
            string DiffMemo()
            {
                if (baseline is null) return "比較基準";
                var diffs = new List<string>();
                if (chart.MingBranch != baseline.MingBranch) diffs.Add("命宮");
                if (chart.FiveElementClass != baseline.FiveElementClass) diffs.Add("五行局");
                if (chart.ZiweiBranch != baseline.ZiweiBranch) diffs.Add("主星配置");
                if (sihuaSummary != (baseline.BirthTransformations.Count == 0
                    ? "なし"
                    : string.Join("・", baseline.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}"))))
                    diffs.Add("生年四化");
                return diffs.Count == 0 ? "基準との差分なし" : "差分: " + string.Join("・", diffs);
            }
            // DiffMemo runs before the baseline is set, so the first successful row always reads
            // "比較基準".
            rows.Add(new RuleSetComparisonRowDto(
                descriptor.RuleSetId, descriptor.DisplayName,
                mingPalaceLabel, chart.FiveElementClass, ziweiMingSummary, sihuaSummary, DiffMemo()));
            // `??=` keeps the first successful chart as the baseline for every later row.
            baseline ??= chart;
        }
        return rows;
    }
}

public sealed record ReadingOutput(ZiweiChart Chart, string RuleSetDisplayName, string ReadingText);
