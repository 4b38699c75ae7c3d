/*
 * Defines the reminder record produced for each customer event and the fixed kind strings it
 * carries. The detector fills Kind only from these three constants.
 */
using System;
using System.Collections.Generic;
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 紫微斗数タブ: 顧客リマインド用のフォロー対象イベント。
/// 種別は大限・流年・誕生日の3つ（<see cref="ZiweiFollowUpKinds"/>）。
/// </summary>
public sealed record ZiweiFollowUpEvent(
    string CustomerId,
    string CustomerName,
    DateOnly Date,
    string Kind,
    string Title,
    string Detail);

/// <summary>
/// フォロー対象イベントの種別（<see cref="ZiweiFollowUpEvent.Kind"/> の値）。
/// </summary>
public static class ZiweiFollowUpKinds
{
    /// <summary>
    /// Decade and Annual equal the timeline category strings that the detector's ResolveKind maps
    /// onto them.
    /// </summary>
    public const string Decade = "大限";
    public const string Annual = "流年";
    public const string Birthday = "誕生日";

    /// <summary>全種（大限 → 流年 → 誕生日の順）。</summary>
    public static readonly IReadOnlyList<string> All = [Decade, Annual, Birthday];
}
