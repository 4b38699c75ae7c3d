/*
 * Build splits the reading text into heading sections and drops those with blank bodies. It places
 * each section into chapters by substring matching on the heading, then attaches that chapter's
 * minute budget.
 */
namespace ZiweiPro.Application.Readings;

/// <summary>プレゼン原稿の4章分割と時間配分。
/// ExecuteReadingUseCase が返す鑑定テキスト文字列は【見出し】グルーピングの平坦な文字列であり、
/// その再パースや再計算を行わず、見出しセクションを4章に振り分けるだけの薄い変換。
/// 時間配分は 30/60分の固定係数とする。</summary>
public static class PresentationScriptBuilder
{
    /// <summary>
    /// A heading that matches keywords of several chapters is placed in each of them. A heading
    /// that matches none is left out of the script.
    /// </summary>
    private static readonly (ScriptChapterKind Kind, string Label, string[] Keywords)[] Chapters =
    {
        (ScriptChapterKind.CoreChart, "命盤の基本", new[] { "命盤の総論", "命宮の主星", "三方四正", "格局" }),
        (ScriptChapterKind.PalaceReading, "宮ごとの読み", new[] { "財帛宮・官禄宮", "夫妻宮", "福徳宮・疾厄宮", "六親・環境の宮", "生年四化の影響", "大限の流れ" }),
        (ScriptChapterKind.ThemeDeepDive, "テーマ深掘り", new[] { "テーマ別の深掘り" }),
        (ScriptChapterKind.Summary, "まとめ", new[] { "鑑定にあたって" }),
    };

    private static readonly Dictionary<int, Dictionary<ScriptChapterKind, int>> MinuteBudgets = new()
    {
        [30] = new() { [ScriptChapterKind.CoreChart] = 8, [ScriptChapterKind.PalaceReading] = 12, [ScriptChapterKind.ThemeDeepDive] = 7, [ScriptChapterKind.Summary] = 3 },
        [60] = new() { [ScriptChapterKind.CoreChart] = 15, [ScriptChapterKind.PalaceReading] = 22, [ScriptChapterKind.ThemeDeepDive] = 15, [ScriptChapterKind.Summary] = 8 },
    };

    /// <summary>
    /// Built from the budget keys in ascending order, giving [30, 60].
    /// </summary>
    public static IReadOnlyList<int> AvailableCourseMinutes { get; } = new List<int>(MinuteBudgets.Keys.OrderBy(m => m)).AsReadOnly();

    public static IReadOnlyList<ScriptChapter> Build(string readingText, int courseMinutes)
    {
        var sections = ReadingTextSections.Split(readingText)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body))
            .ToList();
        // Any other length falls back to the 60-minute budget. Example: 45 gives 15/22/15/8
        // minutes.
        var budget = MinuteBudgets.TryGetValue(courseMinutes, out var b) ? b : MinuteBudgets[60];

        var chapters = new List<ScriptChapter>(Chapters.Length);
        foreach (var (kind, label, keywords) in Chapters)
        {
            var chapterSections = sections
                .Where(s => keywords.Any(k => s.Heading.Contains(k, StringComparison.Ordinal)))
                .Select(s => new ScriptSection(s.Heading, s.Body, FirstSentence(s.Body)))
                .ToList();
            chapters.Add(new ScriptChapter(kind, label, budget.GetValueOrDefault(kind), chapterSections));
        }
        return chapters;
    }

    private static string FirstSentence(string body)
    {
        // The key point keeps the '。' or newline that ends it. If neither is found, or the body
        // starts with one, the whole body is used. Example: "甲。乙" gives "甲。".
        var idx = body.IndexOfAny(new[] { '。', '\n' });
        return idx > 0 ? body[..(idx + 1)] : body;
    }
}
