/*
 * Supplies one reading per year branch (子 to 亥) and theme (総合, 仕事, 金運, 恋愛, 健康), category
 * 流年支, key "branch×theme". Each branch carries a keynote and a practical hint, which the monthly
 * library reuses for the month of that branch. Find returns null for any other pair.
 */
namespace ZiweiPro.Text.Library;

public static class AnnualBranchLibrary
{
    /// <summary>Branches in order from 子, each with its keynote and practical hint.</summary>
    internal static readonly (string Branch, string Keynote, string Hint)[] Branches =
    [
        ("子", "新しい種をまき、静かに力を蓄える", "始めたいことを小さく試す"),
        ("丑", "地道に積み上げ、土台を固める", "習慣と段取りを整える"),
        ("寅", "動き出し、前へ踏み出す", "計画を一つ実行に移す"),
        ("卯", "広がりと調和が生まれる", "人との協力を増やす"),
        ("辰", "変化を取り込み、大きく伸びる", "新しいやり方を取り入れる"),
        ("巳", "戦略を練り、内に熱を育てる", "情報を集めて作戦を立てる"),
        ("午", "表に出て輝き、注目が集まる", "成果を人に見せて発信する"),
        ("未", "人情が深まり、育てる力が増す", "身近な人を手助けする"),
        ("申", "機転と転換が冴える", "やり方を見直して切り替える"),
        ("酉", "仕上げと実りを迎える", "仕掛かりを完成させる"),
        ("戌", "守りと責任が重くなる", "約束と役割を誠実に果たす"),
        ("亥", "休息と準備で次に備える", "休みを取り、次の計画を温める"),
    ];

    private static readonly (string Theme, string Area)[] Themes =
        [("総合", "暮らし全体"), ("仕事", "仕事"), ("金運", "お金"), ("恋愛", "恋愛・人間関係"), ("健康", "心身")];

    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    public static PremiumReadingEntry? Find(string branchKanji, string theme)
        => All.FirstOrDefault(e => e.Key == branchKanji + "×" + theme);

    private static readonly IReadOnlyList<PremiumReadingEntry> All = Branches.SelectMany(b => Themes.Select(t =>
        new PremiumReadingEntry("流年支", b.Branch + "×" + t.Theme, $"流年支「{b.Branch}年×{t.Theme}」の深読み",
            $"{b.Branch}の年は{b.Keynote}流れです。{t.Area}の面では、{b.Hint}ことが運を後押しします。"))).ToList();
}
