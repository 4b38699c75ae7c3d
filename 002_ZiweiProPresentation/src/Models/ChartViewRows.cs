namespace ZiweiPro.Presentation.Models;

/// <summary>
/// 主星一行（星曜、宮位、地支、亮度、四化）。
/// </summary>
public sealed record MajorStarRow(string Star, string Palace, string Branch, string Brightness, string Transformation);

/// <summary>
/// 四化一行（類別、星曜、宮位、地支）。
/// </summary>
public sealed record SihuaRow(string Kind, string Star, string Palace, string Branch);

/// <summary>
/// 十年大限表一行。
/// </summary>
public sealed record DecadeViewRow(
    string Ages,
    string Years,
    string Palace,
    string Branch,
    string Note,
    bool IsCurrent,
    string Transformations);

/// <summary>
/// 流年表一行。
/// </summary>
public sealed record AnnualFortuneRow(
    string Year,
    string Age,
    string Branch,
    string Palace,
    string Transformations,
    string Note,
    bool IsCurrent);

/// <summary>
/// 能量折線圖一個資料點。
/// </summary>
public sealed record FortuneCurvePoint(string Label, string Sub, int Energy, bool IsCurrent);

/// <summary>
/// 格局一項（名稱與說明）。
/// </summary>
public sealed record GejuRow(string Name, string Detail);
