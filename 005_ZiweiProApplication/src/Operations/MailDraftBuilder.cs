/*
 * Turns a full reading text into a mail-reading body of about a requested length. The text is
 * split into its 【…】 sections; the category decides which sections matter most. Whole sections
 * are taken in that order while they fit under the upper bound; if the draft is still short of
 * the lower bound, the next section that matters is added with its heading whole and its body cut
 * after the last full sentence that fits. The chosen sections keep the order of the reading.
 * Characters are counted without line breaks, the way a manuscript length is counted.
 */
using ZiweiPro.Application.Readings;

namespace ZiweiPro.Application.Operations;

/// <summary>メール鑑定のカテゴリ。ReadingTheme は鑑定文生成に渡すテーマ語。</summary>
public sealed record MailCategory(string Id, string Label, string ReadingTheme, IReadOnlyList<string> PriorityHeadings);

/// <summary>下書き。CharCount は改行を除いた文字数、境界はどちらも含む。</summary>
public sealed record MailDraft(string Text, int TargetChars, int CharCount, int LowerBound, int UpperBound, IReadOnlyList<string> UsedHeadings);

/// <summary>メール鑑定パック: カテゴリの解決と、目標文字数に合わせた本文の組み立て。</summary>
public static class MailDraftBuilder
{
    /// <summary>Bounds are the target ±10 %: 1600 gives 1440–1760.</summary>
    private const double BoundRatio = 0.10;

    /// <summary>The first entry is the fallback for blank or unknown text.</summary>
    public static readonly IReadOnlyList<MailCategory> Categories =
    [
        new("general", "総合鑑定", "総合鑑定", ["命盤の総論", "命宮の主星", "三方四正", "大限の流れ", "生年四化"]),
        new("love", "恋愛", "恋愛", ["テーマ別の深掘り", "夫妻宮", "命盤の総論", "福徳宮"]),
        new("marriage", "結婚", "結婚", ["テーマ別の深掘り", "夫妻宮", "命盤の総論", "六親"]),
        new("work", "仕事", "仕事", ["テーマ別の深掘り", "財帛宮・官禄宮", "命盤の総論", "三方四正"]),
        new("career-change", "転職", "転職", ["テーマ別の深掘り", "財帛宮・官禄宮", "大限の流れ", "命盤の総論"]),
        new("health", "健康", "健康", ["テーマ別の深掘り", "福徳宮・疾厄宮", "命盤の総論"]),
        new("money", "金運", "金運", ["テーマ別の深掘り", "財帛宮・官禄宮", "命盤の総論", "福徳宮"]),
    ];

    /// <summary>Loose words per category id, compared case-insensitively as substrings.</summary>
    private static readonly (string Id, string[] Words)[] LooseWords =
    [
        ("career-change", ["転職", "career", "job change", "change"]),
        ("marriage", ["結婚", "marriage", "婚"]),
        ("love", ["恋愛", "love", "恋", "romance", "相性"]),
        ("work", ["仕事", "work", "business", "職"]),
        ("health", ["健康", "health", "体調"]),
        ("money", ["金運", "money", "wealth", "財", "お金"]),
        ("general", ["総合", "general", "overall"]),
    ];

    /// <summary>
    /// Matches an id, a label or a loose word ("仕事の相談", "Money", "love"); blank or unmatched
    /// text gives the general category.
    /// </summary>
    public static MailCategory ResolveCategoryFromLoose(string? text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return Categories[0];
        var exact = Categories.FirstOrDefault(c => c.Id == t || c.Label == t);
        if (exact is not null) return exact;
        foreach (var (id, words) in LooseWords)
        {
            if (words.Any(w => t.Contains(w, StringComparison.Ordinal))) return Categories.First(c => c.Id == id);
        }
        return Categories[0];
    }

    public static MailDraft Build(string readingText, string categoryId, int targetChars)
    {
        var category = Categories.FirstOrDefault(c => c.Id == categoryId) ?? Categories[0];
        int lower = (int)Math.Round(targetChars * (1 - BoundRatio));
        int upper = (int)Math.Round(targetChars * (1 + BoundRatio));
        var sections = ReadingTextSections.Split(readingText ?? "").ToList();

        // Sections whose heading contains a priority word come first, in the category's order;
        // the others follow in reading order.
        int Rank(string heading)
        {
            for (var i = 0; i < category.PriorityHeadings.Count; i++)
                if (heading.Contains(category.PriorityHeadings[i], StringComparison.Ordinal)) return i;
            return category.PriorityHeadings.Count;
        }
        var order = Enumerable.Range(0, sections.Count).OrderBy(i => Rank(sections[i].Heading)).ThenBy(i => i).ToList();

        var chosen = new Dictionary<int, string>();
        int count = 0;
        foreach (var i in order)
        {
            int size = Count(Render(sections[i].Heading, sections[i].Body));
            if (count + size > upper) continue;
            chosen[i] = sections[i].Body;
            count += size;
        }
        if (count < lower)
        {
            // Top up with the first section left out, cut after whole sentences.
            foreach (var i in order.Where(i => !chosen.ContainsKey(i)))
            {
                var body = CutToSentences(sections[i].Body, upper - count - Count(sections[i].Heading));
                if (body.Length == 0) continue;
                chosen[i] = body;
                count += Count(Render(sections[i].Heading, body));
                break;
            }
        }

        var used = chosen.Keys.OrderBy(i => i).ToList();
        var text = string.Join("\n\n", used.Select(i => Render(sections[i].Heading, chosen[i])));
        return new MailDraft(text, targetChars, Count(text), lower, upper, used.Select(i => sections[i].Heading).ToList());
    }

    private static string Render(string heading, string body) => heading + "\n" + body;

    private static int Count(string text) => text.Count(ch => ch is not ('\n' or '\r'));

    /// <summary>Keeps the longest run of whole sentences (ending in 。) within maxChars.</summary>
    private static string CutToSentences(string body, int maxChars)
    {
        if (maxChars <= 0) return "";
        int end = 0;
        for (var i = 0; i < body.Length; i++)
        {
            if (body[i] != '。') continue;
            if (Count(body[..(i + 1)]) > maxChars) break;
            end = i + 1;
        }
        return body[..end].Trim();
    }
}
