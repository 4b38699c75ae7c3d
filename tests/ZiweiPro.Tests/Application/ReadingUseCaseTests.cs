using FortuneKit.Domain;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Services;
using ZiweiPro.Rulesets;
using ZiweiPro.Text;

namespace ZiweiPro.Tests.Application;

public class ReadingUseCaseTests
{
    // 1985-02-10 lies after 立春 (Feb 4) and before the lunar new year (Feb 20): the year pillar differs by rule set.
    internal static readonly ReadingRequest Request =
        new("山田花子", new DateOnly(1985, 2, 10), new TimeOnly(14, 30), Gender.Female, "ZIWEI_STANDARD", "仕事", null);

    internal static ExecuteReadingUseCase UseCase() =>
        new(new ZiweiCalculationEngine(), new DefaultRuleSetCatalog(), new ProfessionalReadingTextGenerator());

    [Fact]
    public void Execute_gives_chart_and_sectioned_reading_for_the_theme()
    {
        var output = UseCase().Execute(Request);

        Assert.Equal("山田花子", output.Chart.Input.DisplayName);
        Assert.Equal("ZIWEI_STANDARD", output.Chart.RuleSetId);
        Assert.Equal("標準（旧正月・飛星派）", output.RuleSetDisplayName);
        var sections = ReadingTextSections.Split(output.ReadingText).ToList();
        Assert.Equal("【命盤の総論（仕事）】", sections[0].Heading);
        Assert.Equal("【鑑定にあたって】", sections[^1].Heading);
        Assert.Contains("官禄宮", sections.Single(s => s.Heading == "【テーマ別の深掘り（仕事）】").Body);
        Assert.All(sections, s => Assert.NotEqual("", s.Body));
    }

    [Fact]
    public void ComputeChart_uses_the_requested_rule_set_and_rejects_an_unknown_one()
    {
        Assert.Equal("ZIWEI_LICHUN", UseCase().ComputeChart(Request with { RuleSetId = "ZIWEI_LICHUN" }).RuleSetId);
        Assert.ThrowsAny<Exception>(() => UseCase().ComputeChart(Request with { RuleSetId = "NO_SUCH" }));
    }

    [Fact]
    public void CompareAllRuleSets_gives_one_row_per_rule_set_with_its_difference_memo()
    {
        var rows = UseCase().CompareAllRuleSets(Request);

        Assert.Equal(new DefaultRuleSetCatalog().GetAll().Select(d => d.RuleSetId), rows.Select(r => r.RuleSetId));
        Assert.Equal("比較基準", rows[0].DifferenceMemo);
        Assert.All(rows.Skip(1), r => Assert.Matches("^(基準との差分なし|差分: .+)$", r.DifferenceMemo));
        Assert.Contains("生年四化", rows.Single(r => r.RuleSetId == "ZIWEI_LICHUN").DifferenceMemo);
        Assert.All(rows, r => Assert.StartsWith("紫微＝", r.MajorStarPlacement));
    }
}
