/*
 * Supplies one reading per major star and life domain (総合, 恋愛, 仕事, 金運, 健康, 対人), category
 * 主星×分野, key "star×domain". The bodies are put together once from ReadingMaster's star texts,
 * leaving out what the reading text already says of the theme's lead star: 恋愛, 仕事, 金運 and 健康
 * read the star's advice in that domain, and 総合 (the life palace's star, whose essence and advice
 * the reading gives) reads its work text.
 * Find returns the entry for a star and domain, or null for any other pair.
 */
namespace ZiweiPro.Text.Library;

public static class StarDomainLibrary
{
    /// <summary>The fourteen major stars, in the 紫微 group then 天府 group order.</summary>
    internal static readonly string[] MajorStars =
        ["紫微", "天機", "太陽", "武曲", "天同", "廉貞", "天府", "太陰", "貪狼", "巨門", "天相", "天梁", "七殺", "破軍"];

    private static readonly string[] Domains = ["総合", "恋愛", "仕事", "金運", "健康", "対人"];

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string star, string domain)
        => All.FirstOrDefault(e => e.Key == star + "×" + domain);

    private static string Body(string star, string domain) => domain switch
    {
        "総合" => $"{star}を総合の面から読むと、人生の軸となる仕事では{ReadingMaster.StarForTheme(star, "仕事")}。",
        "恋愛" => $"{star}を恋愛の面から読むと、相手との関わりでも{ReadingMaster.StarAdvice(star)}。",
        "仕事" => $"{star}を仕事の面から読むと、{ReadingMaster.StarAdvice(star)}。",
        "金運" => $"{star}を金運の面から読むと、お金の扱いでも{ReadingMaster.StarAdvice(star)}。",
        "健康" => $"{star}を健康の面から読むと、心身を整える上でも{ReadingMaster.StarAdvice(star)}。体質の目安であり医療診断ではありません。",
        _ => $"{star}を対人の面から読むと、{ReadingMaster.StarEssence(star)}が人との関わりに表れます。{ReadingMaster.StarAdvice(star)}。",
    };

    private static readonly IReadOnlyList<PremiumReadingEntry> All =
        MajorStars.SelectMany(s => Domains.Select(d =>
            new PremiumReadingEntry("主星×分野", s + "×" + d, $"主星×分野「{s}×{d}」の深読み", Body(s, d)))).ToList();
}
