/*
 * Writes a lesson on reading one chart, step by step, and a choice quiz on the same chart. Beginner
 * kits walk through the skeleton (birth data, 命宮/身宮, 五行局, main stars, 三方四正, 生年四化);
 * intermediate kits add decades, self-transformations, patterns and this year's annual palace, and
 * a quiz twice as long whose questions need the palace-level reading. Steps that would show the
 * birth date, time or age print ● in their place and are marked IsMasked. Choices are listed in a
 * fixed order, so the same chart always gives the same quiz.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Application.Learning;

/// <summary>
/// Every method here reads only the given chart and the level. The date used to pick this year's
/// annual palace is the only outside input.
/// </summary>
public static class LecturerKitContentBuilder
{
    /// <summary>
    /// Fixed distractors for the 五行局 question. Choices drops any entry equal to the answer and
    /// keeps the first three left. For an answer of 水二局 the choices are 水二局, 木三局, 金四局 and 土五局, then
    /// sorted.
    /// </summary>
    private static readonly string[] FiveElementClasses = ["水二局", "木三局", "金四局", "土五局", "火六局"];

    public static IReadOnlyList<LecturerKitStep> BuildSteps(ZiweiChart chart, LecturerKitLevel level)
    {
        // Each tuple is (title, body, teaching point, masked). The first step's body never uses
        // chart data, so the birth data cannot leak even though it is flagged masked.
        var steps = new List<(string Title, string Body, string Point, bool Masked)>
        {
            ("命盤の土台：生年月日時",
                "題材の方は●●●●年●月●日　●時の生まれです。紫微斗数では生年月日時を旧暦（●●年●月●日　●時）に直し、旧暦の月と生まれ時刻から命宮の位置を決めます。",
                "受講生には実際の生年月日時を伏せ、旧暦に直す手順だけを示します。", true),
            ("命宮と身宮",
                $"命宮は{chart.MingBranch.Kanji()}宮、身宮は{chart.BodyBranch.Kanji()}宮（{chart.BodyPalace.Name}に同宮）にあります。命宮から反時計回りに兄弟宮・夫妻宮…と十二宮を配します。",
                "命宮は生まれ持った性質、身宮は後天的に力を注いでいく場所を表します。", false),
            ("五行局と大限の始まり",
                $"この命盤は{chart.FiveElementClass}です。最初の大限は{FirstDecadeText(chart)}から始まり、{(chart.DecadeDirection == LuckDirection.Backward ? "逆行" : "順行")}で十年ごとに宮を移ります。",
                "局の数字が最初の大限の始まる年齢になります。", false),
            ("命宮の主星を読む", MingStarsText(chart),
                "主星の組み合わせと明るさ（廟旺〜陥）が、性質の出方の強弱を決めます。", false),
            ("三方四正で補う",
                "命宮と、三合の二宮・対宮をあわせて読みます。" + string.Join("　", ZiweiCodes.ThreeFangSiZheng(chart.MingBranch)
                    .Select(t => $"{t.Label}：{chart.PalaceAt(t.Branch).Name}（{StarsOf(chart.PalaceAt(t.Branch))}）")),
                "命宮だけで判断せず、四つの宮の星を合わせて全体像をつかみます。", false),
            ("生年四化を確かめる",
                chart.BirthTransformations.Count == 0
                    ? "生年四化は算出されていません。"
                    : "生年四化は " + string.Join("、", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}（{t.PalaceName}）")) + " です。",
                "化禄・化権・化科は恵み、化忌はこだわりや課題の出る場所として読みます。", false),
        };
        if (level == LecturerKitLevel.Intermediate)
        {
            steps.Add(("大限の流れ",
                string.Join("　", chart.Decades.Take(4).Select(d => $"{d.StartAge}〜{d.EndAge}歳：{d.PalaceName}")) + "　と巡ります。",
                "大限の宮を仮の命宮として、十年ごとのテーマを読みます。", false));
            // A palace whose SelfTransforms is null counts as having no self-transformation,
            // because the null-conditional comparison is false.
            var selfTransforms = chart.Palaces.Where(p => p.SelfTransforms?.Count > 0).ToList();
            steps.Add(("自化を見つける",
                selfTransforms.Count == 0
                    ? "この命盤に自化はありません。"
                    : string.Join("　", selfTransforms.Select(p => $"{p.Name}：{p.SelfTransformLabel}")),
                "自化のある宮は、その宮の力が出入りしやすい場所です。", false));
            steps.Add(("格局を確かめる",
                chart.Patterns.Count == 0
                    ? "成立する格局はありません（成立条件は流派により異なります）。"
                    : string.Join("　", chart.Patterns.Select(g => $"{g.Name}：{g.Detail}")),
                "格局は補助的な判断材料です。命宮・三方四正の読みと矛盾しないか確かめます。", false));
            // The annual row for today's calendar year is preferred. A chart without that year
            // falls back to its first annual row, and a chart with no rows gets the "not computed"
            // text.
            var annual = chart.Annuals.FirstOrDefault(a => a.Year == DateTime.Today.Year) ?? chart.Annuals.FirstOrDefault();
            steps.Add(("今年の流年",
                annual is null
                    ? "流年の行が算出されていません。"
                    : $"{annual.Year}年は数え●●歳、流年の命宮は{annual.PalaceName}（太歳{annual.Branch.Kanji()}）です。",
                "年齢は個人を特定し得るため伏せています。流年命宮に重なる大限の宮と合わせて読みます。", true));
        }
        // Steps are numbered from 1 in list order, so intermediate steps continue directly after
        // the six beginner steps.
        return steps.Select((s, i) => new LecturerKitStep(i + 1, s.Title, s.Body, s.Point, s.Masked)).ToList();
    }

    public static IReadOnlyList<LecturerKitQuizItem> BuildQuiz(ZiweiChart chart, LecturerKitLevel level)
    {
        var items = new List<(string Q, string Answer, IEnumerable<string> Others, string Why)>
        {
            ("命宮の地支はどれですか？", chart.MingBranch.Kanji() + "宮",
                new[] { 3, 6, 9 }.Select(o => ZiweiCodes.BranchAt(chart.MingBranch.Index() + o).Kanji() + "宮"),
                "命盤の土台の手順で決めた命宮の位置です。"),
            ("命宮の主星はどれですか？", StarsOf(chart.MingPalace),
                chart.Palaces.Select(StarsOf), "命宮の主星を読む手順を見直しましょう。"),
            ("この命盤の五行局はどれですか？", chart.FiveElementClass, FiveElementClasses,
                "五行局は最初の大限の始まる年齢を決めます。"),
        };
        // The 化禄 question appears only when the chart has a birth 化禄, so a chart without birth
        // transformations gets three beginner questions.
        var lu = chart.BirthTransformations.FirstOrDefault(t => t.Kind == SihuaKind.化禄);
        if (lu is not null)
        {
            // Other choices come from the same birth transformations. The answer star is filtered
            // out, and a star listed twice collapses to one choice, so the question can have fewer
            // than four choices.
            items.Add(("生年化禄がつく星はどれですか？", lu.StarName, chart.BirthTransformations.Select(t => t.StarName),
                "生年四化の四つの星を取り違えないようにしましょう。"));
        }
        if (level == LecturerKitLevel.Intermediate)
        {
            var ji = chart.BirthTransformations.FirstOrDefault(t => t.Kind == SihuaKind.化忌);
            if (ji is not null)
            {
                items.Add(("生年化忌が入る宮はどれですか？", ji.PalaceName, chart.BirthTransformations.Select(t => t.PalaceName),
                    "化忌の入る宮は、こだわりや課題の出やすい場所です。"));
            }
            // The second decade needs at least two decade rows. Its distractors are the palaces of
            // the first four decades other than the second.
            if (chart.Decades.Count > 1)
            {
                var d = chart.Decades[1];
                items.Add(($"第2大限（{d.StartAge}〜{d.EndAge}歳）が巡る宮はどれですか？", d.PalaceName,
                    chart.Decades.Take(4).Select(x => x.PalaceName), "大限の向き（順行・逆行）に注意します。"));
            }
            var opposite = chart.PalaceAt(ZiweiCodes.BranchAt(chart.MingBranch.Index() + 6));
            // The answer is the palace 6 places from the 命宮 branch. Distractors sit at offsets 1,
            // 4 and 8.
            items.Add(("命宮の対宮はどれですか？", opposite.Name,
                new[] { 1, 4, 8 }.Select(o => chart.PalaceAt(ZiweiCodes.BranchAt(chart.MingBranch.Index() + o)).Name),
                "対宮は三方四正のうち、向かい合う宮です。"));
            items.Add(("身宮が同宮する宮はどれですか？", chart.BodyPalace.Name,
                chart.Palaces.Select(p => p.Name), "身宮は十二宮のどれかと必ず重なります。"));
            // The palace 1 place from the 命宮 branch is the answer. The four 三方四正 palaces,
            // including 命宮 itself, serve as distractors, and three of them are kept.
            items.Add(("三方四正に含まれない宮はどれですか？", chart.PalaceAt(ZiweiCodes.BranchAt(chart.MingBranch.Index() + 1)).Name,
                ZiweiCodes.ThreeFangSiZheng(chart.MingBranch).Select(t => chart.PalaceAt(t.Branch).Name),
                "三合の二宮と対宮、そして命宮自身が三方四正です。"));
        }
        // Questions are numbered in the order they were added. Choices receives each question's
        // answer, so the answer is always one of its choices.
        return items.Select((q, i) => new LecturerKitQuizItem(i + 1, q.Q, Choices(q.Answer, q.Others), q.Answer, q.Why)).ToList();
    }

    /// <summary>The answer plus up to three other distinct values, sorted so the answer's place varies.</summary>
    private static IReadOnlyList<string> Choices(string answer, IEnumerable<string> others)
        => others.Where(o => o != answer).Distinct().Take(3).Append(answer).OrderBy(c => c, StringComparer.Ordinal).ToList();

    /// <summary>
    /// A palace with no major star reads 無主星. Otherwise its star names are joined with ・ in the
    /// order the palace lists them.
    /// </summary>
    private static string StarsOf(Palace palace)
        => palace.MajorStars.Count == 0 ? "無主星" : string.Join("・", palace.MajorStars.Select(s => s.Name));

    /// <summary>
    /// Without decade rows, the text falls back to the generic phrase instead of indexing an empty
    /// list.
    /// </summary>
    private static string FirstDecadeText(ZiweiChart chart)
        => chart.Decades.Count == 0 ? "局数の年齢" : $"{chart.Decades[0].StartAge}歳（{chart.Decades[0].PalaceName}）";

    private static string MingStarsText(ZiweiChart chart)
    {
        var ming = chart.MingPalace;
        // An empty 命宮 is read through the palace 6 branches away, the same offset the
        // opposite-palace quiz question uses.
        if (ming.MajorStars.Count == 0)
        {
            var opposite = chart.PalaceAt(ZiweiCodes.BranchAt(chart.MingBranch.Index() + 6));
            return $"命宮は無主星です。向かいの{opposite.Name}の主星（{StarsOf(opposite)}）を借りて読みます。";
        }
        // A star's brightness is shown in parentheses unless it is Unknown, in which case only the
        // name appears.
        return "命宮の主星は " + string.Join("・", ming.MajorStars.Select(s =>
            s.Brightness == StarBrightness.Unknown ? s.Name : $"{s.Name}（{s.Brightness}）")) + " です。";
    }
}
