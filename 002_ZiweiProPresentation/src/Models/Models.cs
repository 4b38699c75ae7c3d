namespace ZiweiPro.Presentation.Models;

/// <summary>一个四化飞星项。</summary>
public sealed record FlyingRow(string From, string Kind, string Star, string To);

/// <summary>运限月份行。</summary>
public sealed record MonthlyFortuneRow(string Month, string StemBranch, string Branch, string Palace, string Transformations, bool IsCurrent);

/// <summary>运限日行。</summary>
public sealed record DailyFortuneRow(string Day, string Branch, string Palace);

/// <summary>多规则并排比较的一行。</summary>
public sealed record RuleSetComparisonRow(
    string DisplayName,
    string MingBranch,
    string ZiweiBranch,
    string FiveElementClass,
    string BirthSihua,
    string DecadeDirection,
    string DifferenceMemo);

/// <summary>二人比对的一行。</summary>
public sealed record GroupPairRow(string NameA, string NameB, int Score, string Label);

/// <summary>月度流水数据点。</summary>
public sealed record MonthlyRevenueRow(string Month, int Count, long Revenue);
