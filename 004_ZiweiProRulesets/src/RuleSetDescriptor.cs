using ZiweiPro.Core.Domain;

namespace ZiweiPro.Rulesets;

/// <summary>
/// 画面と命式保存にそのまま使える流派選択肢。
/// Profile は各選択肢の既定ルール条件。
/// ユーザー定義流派（"ZIWEI_USER_DEFINED"）のみ Profile を編集できる。
/// </summary>
public sealed record RuleSetDescriptor(
    string RuleSetId,
    string DisplayName,
    string Category,
    bool Editable,
    string Description,
    CalculationProfile Profile);
