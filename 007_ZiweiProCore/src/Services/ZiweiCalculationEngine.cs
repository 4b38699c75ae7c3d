/*
 * Builds a Purple Star chart from a birth profile and a calculation profile. Calculate first
 * converts the birth moment to lunar month, day, hour branch and year stem and branch. From these
 * it places the life and body palaces, the palace stems, the five-element class and the star
 * positions. It then derives the transformations (birth year, self, flying and per-decade), the
 * patterns and the decade rows. BuildAnnualRange, BuildMonthlyFortunes and BuildDailyFortunes work
 * only from a finished chart, and daily rows start from the monthly result. ResolveSihua is the
 * one place where stem-based transformations and school options meet, and Analyze hands pairs of
 * charts to the compatibility analyzer.
 */
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 紫微斗数 計算エンジン（本盤の配置・四化・飛化・格局・大限・流年・流月・流日）。
/// </summary>
public sealed class ZiweiCalculationEngine : IZiweiCalculationEngine
{
    /// <summary>
    /// Palace names in order going backward through the branches from the life palace; index 0 is
    /// always the life palace.
    /// </summary>
    private static readonly string[] PalaceNamesModern =
        { "命宮", "兄弟宮", "夫妻宮", "子女宮", "財帛宮", "疾厄宮",
          "遷移宮", "交友宮", "官禄宮", "田宅宮", "福徳宮", "父母宮" };

    /// <summary>
    /// Same order as the modern names, with the classic labels at positions 7 and 8.
    /// </summary>
    private static readonly string[] PalaceNamesClassic =
        { "命宮", "兄弟宮", "夫妻宮", "子女宮", "財帛宮", "疾厄宮",
          "遷移宮", "奴僕宮", "事業宮", "田宅宮", "福徳宮", "父母宮" };

    /// <summary>
    /// Alternative labels, aligned by index with the name arrays; an empty entry means the palace
    /// has no alternative label.
    /// </summary>
    private static readonly string[] PalaceAltNames =
        { "", "", "", "", "", "", "", "奴僕宮/僕役宮", "事業宮", "", "", "" };

    private static readonly string[] PalaceAltNamesClassic =
        { "", "", "", "", "", "", "", "交友宮", "官禄宮", "", "", "" };

    /// <summary>
    /// The twelve growth stages in sequence, laid out from a start branch in the decade direction.
    /// </summary>
    private static readonly string[] TwelveStageNames =
        { "長生", "沐浴", "冠帯", "臨官", "帝旺", "衰",
          "病", "死", "墓", "絶", "胎", "養" };

    /// <summary>
    /// The twelve doctor stars in sequence, laid out from the 禄存 branch in the decade direction.
    /// </summary>
    private static readonly string[] BoshiNames =
        { "博士", "力士", "青龍", "小耗", "將軍", "奏書",
          "蜚廉", "喜神", "病符", "大耗", "伏兵", "官府" };

    /// <summary>
    /// All branch indices in this method count 子=0 through 亥=11, and every placement is reduced mod
    /// 12 before use. baseYear only picks the window of yearly rows and does not affect the natal
    /// chart.
    /// </summary>
    public ZiweiChart Calculate(BirthProfile profile, CalculationProfile calc, int? baseYear = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(calc);

        var warnings = new List<string>();

        // --- 旧暦 ---
        var lunarRes = LunarConverter.Convert(profile, calc);
        warnings.AddRange(lunarRes.Warnings);
        var monthNumber = lunarRes.MonthNumber;
        var dayNumber = lunarRes.DayNumber;
        var hourBranchIdx = lunarRes.HourBranchIndex;
        var yearStem = lunarRes.YearStem;
        var yearBranch = lunarRes.YearBranch;

        // 命宮=寅+(旧暦月-1)-時支 / 身宮=寅+(旧暦月-1)+時支（子=0 起算）
        var mingIdx = ((2 + (monthNumber - 1) - hourBranchIdx) % 12 + 12) % 12;
        var bodyIdx = ((2 + (monthNumber - 1) + hourBranchIdx) % 12 + 12) % 12;

        // --- 五虎遁（寅宮の天干）---
        var tigerStem = ZiweiStarTables.TigerLeadStemIndex(yearStem);

        // 各宮の天干（寅起算）
        int Stem(int branchIdx)
        {
            // Counts branches from 寅, so 寅=0 and 丑=11. Because 子 is 10 steps from 寅, 子 and 丑 end
            // up with the same stems as 寅 and 卯.
            var raw = ((branchIdx - 2) % 12 + 12) % 12;
            return ((tigerStem + raw) % 10 + 10) % 10;
        }

        // 五行局・紫微座標
        var fiveNum = ZiweiStarTables.FiveElementClassNumber(Stem(mingIdx), mingIdx);
        var fiveName = ZiweiStarTables.FiveElementClassName(fiveNum);
        var ziweiIdx = ZiweiStarTables.ZiweiBranchIndex(dayNumber, fiveNum);

        // --- 星の割付（十二宮ごとに収集）---
        var starsByBranch = new List<(string Name, string Category)>[12];
        for (var i = 0; i < 12; i++) starsByBranch[i] = new List<(string, string)>();

        void Set(int branchIdx, string name, string category)
            => starsByBranch[((branchIdx % 12) + 12) % 12].Add((name, category));

        const string MajorCategory = "主星";
        const string LuckyCategory = "吉星";
        const string MaleficCategory = "煞星";

        // 安星系列
        var anchor = ziweiIdx;
        // The 紫微 group is counted backward from 紫微 with fixed gaps. Example: 紫微 at 寅 (2) puts 天機
        // at 丑 (1) and 廉貞 at 2−8 → 午 (6).
        Set(anchor, "紫微", MajorCategory);

        Set(anchor - 1, "天機", MajorCategory);
        Set(anchor - 3, "太陽", MajorCategory);
        Set(anchor - 4, "武曲", MajorCategory);
        Set(anchor - 5, "天同", MajorCategory);
        Set(anchor - 8, "廉貞", MajorCategory);

        // 天府 mirrors 紫微 across the 寅–申 axis. 紫微 at 子 (0) puts 天府 at 辰 (4), and 紫微 at 寅 or 申 puts
        // both stars in the same palace. The 天府 group is then counted forward.
        var tianfuIdx = ((4 - anchor) % 12 + 12) % 12; // 天府（紫微の対）
        Set(tianfuIdx, "天府", MajorCategory);
        Set(tianfuIdx + 1, "太陰", MajorCategory);
        Set(tianfuIdx + 2, "貪狼", MajorCategory);
        Set(tianfuIdx + 3, "巨門", MajorCategory);
        Set(tianfuIdx + 4, "天相", MajorCategory);
        Set(tianfuIdx + 5, "天梁", MajorCategory);
        Set(tianfuIdx + 6, "七殺", MajorCategory);
        Set(tianfuIdx + 10, "破軍", MajorCategory);

        // 吉星（「生月生時起」は、旧暦月・正規化後の時支）
        Set(3 + monthNumber, "左輔", LuckyCategory);
        Set(11 - monthNumber, "右弼", LuckyCategory);
        Set(4 + hourBranchIdx, "文曲", LuckyCategory);
        Set(10 - hourBranchIdx, "文昌", LuckyCategory);

        var (kuiIdx, yueIdx) = TianKuiYue(yearStem);
        Set(kuiIdx, "天魁", LuckyCategory);
        Set(yueIdx, "天鉞", LuckyCategory);

        // 擎羊 and 陀羅 always sit on either side of 禄存, and the doctor stars later start from this
        // same branch.
        var luIdx = LuCun(yearStem);
        Set(luIdx, "禄存", LuckyCategory);
        Set(luIdx + 1, "擎羊", MaleficCategory);
        Set(luIdx - 1, "陀羅", MaleficCategory);

        var (fireStart, bellStart) = FireBellStarts(yearBranch);
        // The sign decides whether 火星 and 鈴星 count forward or backward from their start branches
        // by the hour index.
        var sign = FireBellSign(profile.Gender, yearStem, calc.FireBellDirection);
        Set(fireStart + sign * hourBranchIdx, "火星", MaleficCategory);
        Set(bellStart + sign * hourBranchIdx, "鈴星", MaleficCategory);

        Set(11 + hourBranchIdx, "地劫", MaleficCategory);
        Set(11 - hourBranchIdx, "地空", MaleficCategory);
        Set(TianMa(yearBranch), "天馬", LuckyCategory);

        // Extra minor stars are placed only for the star-school mode and are filed under their own
        // category, so they land in the minor list.
        if (calc.School == SchoolMode.SanheStar)
        {
            var y = ZiweiCodes.Index(yearBranch);
            Set(3 - y, "紅鸞", "雑曜");
            Set(9 - y, "天喜", "雑曜");
            Set(9 + monthNumber - 1, "天刑", "雑曜");
            Set(1 + monthNumber - 1, "天姚", "雑曜");
            Set(6 - y, "天哭", "雑曜");
            Set(6 + y, "天虚", "雑曜");
            var (guIdx, guaIdx) = yearBranch switch
            {
                EarthBranch.子 or EarthBranch.丑 or EarthBranch.亥 => (2, 10),
                EarthBranch.寅 or EarthBranch.卯 or EarthBranch.辰 => (5, 1),
                EarthBranch.巳 or EarthBranch.午 or EarthBranch.未 => (8, 4),
                _ => (11, 7)
            };
            Set(guIdx, "孤辰", "雑曜");
            Set(guaIdx, "寡宿", "雑曜");
            warnings.Add("三合派（星曜派）：星情・三方四正・廟旺を重視する流派です。雑曜（紅鸞・天喜・天刑・天姚・孤辰・寡宿・天哭・天虚）を併記しています（安星法は標準的だが参考値＝要監修）。");
        }
        else if (calc.School == SchoolMode.Qintian)
        {
            // The Qintian mode changes nothing in the placement here; it only adds a note to the
            // warnings.
            warnings.Add("欽天四化派：四化を最重視し、男女星の区別・自化（宮干からの自化/飛化）を運用する流派です。本ソフトは生年四化までを算出します（自化・飛化・男女星の細論は未実装＝要監修）。");
        }

        // --- 四化 ---

        var (lu, quan, ke, ji) = ResolveSihua(yearStem, calc, warnings);

        var sihuaByStar = new Dictionary<string, SihuaKind>();
        // Empty names are skipped, which is how a transformation removed by the 輔弼 setting drops
        // out. If two kinds named the same star, the later call would win.
        void SetSihua(string? star, SihuaKind kind)
        {
            if (string.IsNullOrEmpty(star)) return;
            sihuaByStar[star] = kind;
        }

        SetSihua(lu, SihuaKind.化禄);
        SetSihua(quan, SihuaKind.化権);
        SetSihua(ke, SihuaKind.化科);
        SetSihua(ji, SihuaKind.化忌);

        // --- 十二宮の組み立て ---
        var palaceNames = calc.PalaceNaming == PalaceNamingMode.Classic ? PalaceNamesClassic : PalaceNamesModern;
        var palaceAltNames = calc.PalaceNaming == PalaceNamingMode.Classic ? PalaceAltNamesClassic : PalaceAltNames;
        var perBranchName = new string[12];
        var perBranchAlt = new string[12];
        for (var i = 0; i < 12; i++)
        {
            // Palace i sits i branches backward from the life palace, so 兄弟 is at life−1 and 財帛 at
            // life−4.
            var branchIdx = ((mingIdx - i) % 12 + 12) % 12;
            perBranchName[branchIdx] = palaceNames[i];
            perBranchAlt[branchIdx] = palaceAltNames[i];
        }

        // Yang-stem males and yin-stem females run forward. Any other case, an unknown gender
        // included, gives step −1 here.
        var decadeDir = DecadeDirection(profile.Gender, yearStem);
        var decadeStart = new int[12];
        for (var i = 0; i < 12; i++) decadeStart[i] = -1;
        var step = decadeDir == LuckDirection.Forward ? +1 : -1;
        for (var d = 0; d < 12; d++)
        {
            var branchIdx = ((mingIdx + step * d) % 12 + 12) % 12;
            // The first decade starts at the five-element class number and each later palace adds
            // 10. Class 4 gives 4–13, then 14–23, and so on. Every branch is filled, so the −1
            // sentinel never survives.
            decadeStart[branchIdx] = fiveNum + d * 10;
        }

        // 十二長生（五行局の長生位から大限の方向に配す）・博士十二星（禄存から）
        int stageBase = fiveNum switch { 2 => 8, 3 => 11, 4 => 5, 5 => 8, 6 => 2, _ => 8 };
        var stages = new string[12];
        for (var i = 0; i < 12; i++) stages[((stageBase + step * i) % 12 + 12) % 12] = TwelveStageNames[i];
        var boshis = new string[12];
        for (var i = 0; i < 12; i++) boshis[((luIdx + step * i) % 12 + 12) % 12] = BoshiNames[i];

        // The life master is chosen by the life palace's branch, but the body master by the birth
        // year branch rather than the body palace.
        var lifeMaster = LifeMasterStar(mingIdx);
        var bodyMaster = BodyMasterStar(ZiweiCodes.Index(yearBranch));

        var palaces = new List<Palace>(12);
        for (var i = 0; i < 12; i++)
        {
            var branch = ZiweiCodes.BranchAt(i);
            var stem = ZiweiCodes.StemAt(Stem(i));
            var gongGan = ZiweiCodes.Kanji(stem) + ZiweiCodes.Kanji(branch);
            var major = new List<Star>();
            var minor = new List<Star>();
            foreach (var (n, c) in starsByBranch[i])
            {
                // Brightness is looked up only when the IztroStandard table is selected; otherwise
                // every star is left Unknown.
                var b = calc.BrightnessTable == BrightnessTableMode.IztroStandard
                    ? ZiweiBrightness.Of(n, i)
                    : StarBrightness.Unknown;
                var s = sihuaByStar.GetValueOrDefault(n, SihuaKind.None);
                var star = new Star(n, c, b, s);
                // The split relies on the category string, so only stars placed with the major
                // category go to MajorStars.
                if (c == MajorCategory) major.Add(star);
                else minor.Add(star);
            }

            // 自化（宮干四化）
            var (slLu, slQuan, slKe, slJi) = ResolveSihua(stem, calc, warnings: null);
            var selfT = new List<SelfTransform>();
            void CheckSelf(string? star, SihuaKind kind)
            {
                if (string.IsNullOrEmpty(star)) return;
                if (major.Any(x => x.Name == star) || minor.Any(x => x.Name == star))
                    selfT.Add(new SelfTransform(kind, star));
            }
            CheckSelf(slLu, SihuaKind.化禄);
            CheckSelf(slQuan, SihuaKind.化権);
            CheckSelf(slKe, SihuaKind.化科);
            CheckSelf(slJi, SihuaKind.化忌);

            var ds = decadeStart[i];
            palaces.Add(new Palace(
                perBranchName[i],
                perBranchAlt[i],
                branch,
                gongGan,
                i == bodyIdx,
                major,
                minor,
                ds,
                ds + 9,
                i == bodyIdx ? "身宮" : "",
                selfT,
                stages[i],
                boshis[i]));
        }

        // 生年四化（星の所在宮）
        var birthTransforms = new List<SihuaEntry>();
        void AddBirth(string? star, SihuaKind kind)
        {
            if (string.IsNullOrEmpty(star)) return;
            // Each star is placed once, so the first match is its only palace. A star that was
            // never placed is recorded as off-chart against the life palace branch.
            var p = palaces.FirstOrDefault(x => x.AllStars.Any(s => s.Name == star));
            if (p is null)
            {
                birthTransforms.Add(new SihuaEntry(kind, star, "（盤外）", ZiweiCodes.BranchAt(mingIdx)));
                return;
            }
            birthTransforms.Add(new SihuaEntry(kind, star, p.Name, p.Branch));
        }
        AddBirth(lu, SihuaKind.化禄);
        AddBirth(quan, SihuaKind.化権);
        AddBirth(ke, SihuaKind.化科);
        AddBirth(ji, SihuaKind.化忌);

        // 宮干飛化（各宮の宮干四化が他宮の星に飛ぶもの）
        var flying = new List<FlyTransform>();
        // Flying transformations start from every palace's stem and are recorded only when the
        // target star sits in a different palace; same-palace hits are already kept as
        // self-transformations.
        foreach (var src in palaces)
        {
            var (flLu, flQuan, flKe, flJi) = ResolveSihua(ZiweiCodes.StemAt(Stem(ZiweiCodes.Index(src.Branch))), calc, warnings: null);
            void AddFly(string? star, SihuaKind kind)
            {
                if (string.IsNullOrEmpty(star)) return;
                var p = palaces.FirstOrDefault(x => x.AllStars.Any(s => s.Name == star));
                if (p is null || p.Branch == src.Branch) return;
                flying.Add(new FlyTransform(src.Name, src.Branch, p.Name, p.Branch, kind, star));
            }
            AddFly(flLu, SihuaKind.化禄);
            AddFly(flQuan, SihuaKind.化権);
            AddFly(flKe, SihuaKind.化科);
            AddFly(flJi, SihuaKind.化忌);
        }

        // 格局（簡易判定；星情派の代表格）
        var geju = DetectGeju(palaces, mingIdx, birthTransforms);

        // 大限
        var birthYear = lunarRes.EffectiveDateTime.Year;
        var decades = new List<DecadeRow>(12);
        // Decade rows are ordered by starting age, so the first row is the life palace's decade
        // whatever the direction.
        foreach (var p in palaces.OrderBy(p => p.DecadeStartAge))
        {
            var gStem = ZiweiCodes.StemAt(Stem(ZiweiCodes.Index(p.Branch)));
            var (dLu, dQuan, dKe, dJi) = ResolveSihua(gStem, calc, warnings: null);
            var dTransforms = new List<SihuaEntry>();
            void AddD(string? star, SihuaKind kind)
            {
                if (string.IsNullOrEmpty(star)) return;
                var owner = palaces.FirstOrDefault(x => x.AllStars.Any(s => s.Name == star));
                // For decade transformations an unplaced star falls back to the decade palace's
                // own branch.
                dTransforms.Add(new SihuaEntry(kind, star, owner?.Name ?? "（盤外）", owner?.Branch ?? p.Branch));
            }
            AddD(dLu, SihuaKind.化禄);
            AddD(dQuan, SihuaKind.化権);
            AddD(dKe, SihuaKind.化科);
            AddD(dJi, SihuaKind.化忌);
            decades.Add(new DecadeRow(
                p.DecadeStartAge, p.DecadeEndAge,
                birthYear + p.DecadeStartAge - 1,
                p.Name, p.Branch, "", dTransforms));
        }

        // The profile's rule signature gets a fixed table tag appended before it is stored on the
        // chart.
        var ruleset = calc.RulesetSignature + "; tables=ziwei-spec-2026-06-14";

        var chart = new ZiweiChart(
            Input: profile,
            Profile: calc,
            Lunar: lunarRes.Lunar,
            EffectiveDateTime: lunarRes.EffectiveDateTime,
            EffectiveTimeNote: lunarRes.EffectiveTimeNote,
            FiveElementClass: fiveName,
            FiveElementClassNumber: fiveNum,
            MingBranch: ZiweiCodes.BranchAt(mingIdx),
            BodyBranch: ZiweiCodes.BranchAt(bodyIdx),
            ZiweiBranch: ZiweiCodes.BranchAt(ziweiIdx),
            Palaces: palaces,
            BirthTransformations: birthTransforms,
            DecadeDirection: decadeDir,
            Decades: decades,
            Annuals: Array.Empty<AnnualRow>(),
            FlyingTransforms: flying,
            Patterns: geju,
            LifeMaster: lifeMaster,
            BodyMaster: bodyMaster,
            Warnings: warnings,
            MasterVersion: ruleset);

        // 流年（既定: 基準年の前年から 12 年分）
        var y0 = baseYear ?? DateTime.Now.Year;
        var annuals = BuildAnnualRange(chart, y0 - 1, 12);

        return chart with { Annuals = annuals };
    }

    public IReadOnlyList<AnnualRow> BuildAnnualRange(ZiweiChart chart, int startYear, int years)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // Zero or negative counts give an empty list rather than an error.
        if (years <= 0) return Array.Empty<AnnualRow>();
        var birthYear = chart.EffectiveDateTime.Year;
        var rows = new List<AnnualRow>(years);
        for (var k = 0; k < years; k++)
        {
            var y = startYear + k;
            // Sexagenary arithmetic where offset 0 is 甲子. 2024 gives (2020 mod 12)=4 → 辰 and (2020
            // mod 10)=0 → 甲, so the yearly palace is the natal palace on 辰.
            var branchIdx = ((y - 4) % 12 + 12) % 12;
            var branch = ZiweiCodes.BranchAt(branchIdx);
            var palace = chart.Palaces.FirstOrDefault(p => p.Branch == branch);
            var stem = ZiweiCodes.StemAt(((y - 4) % 10 + 10) % 10);
            var (fLu, fQuan, fKe, fJi) = ResolveSihua(stem, chart.Profile, warnings: null);
            var flows = new List<SihuaEntry>();
            void AddF(string? star, SihuaKind kind)
            {
                if (string.IsNullOrEmpty(star)) return;
                var owner = chart.Palaces.FirstOrDefault(p => p.AllStars.Any(s => s.Name == star));
                flows.Add(new SihuaEntry(kind, star, owner?.Name ?? "（盤外）", owner?.Branch ?? branch));
            }
            AddF(fLu, SihuaKind.化禄);
            AddF(fQuan, SihuaKind.化権);
            AddF(fKe, SihuaKind.化科);
            AddF(fJi, SihuaKind.化忌);
            // Age uses the same counting as the decades, with the birth year as age 1.
            var age = y - birthYear + 1;
            rows.Add(new AnnualRow(y, age, branch, palace?.Name ?? "", flows, "流年干 " + ZiweiCodes.Kanji(stem)));
        }
        return rows;
    }

    public IReadOnlyList<MonthlyRow> BuildMonthlyFortunes(ZiweiChart chart, int year)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // 流年宮支インデックス（子=0,丑=1,…,亥=11）
        var yearBranchIdx = ((year - 4) % 12 + 12) % 12;
        var baseMonth = chart.Lunar.Month;
        var hourBranch = chart.Lunar.HourBranch;
        var hbIdx = ZiweiCodes.Index(hourBranch);
        // 流月命宮の起点（流年支から生月を逆に、生時を順に数える）
        var startIdx = ((yearBranchIdx - (baseMonth - 1) + hbIdx) % 12 + 12) % 12;
        // 流年干の五虎遁で寅月の月干を求める
        var tigerStem = ZiweiStarTables.TigerLeadStemIndex(ZiweiCodes.StemAt(((year - 4) % 10 + 10) % 10));
        // The year stem's 寅 stem is the stem of lunar month 1, and each later month adds one stem.
        var monthBaseStem = tigerStem;

        var rows = new List<MonthlyRow>(12);
        for (var m = 1; m <= 12; m++)
        {
            // 流月命宮（起点から順行）
            var branch = ZiweiCodes.BranchAt(startIdx + (m - 1));
            // 該当する本命盤の宮
            var palace = chart.Palaces.FirstOrDefault(p => p.Branch == branch);
            var monthGanIdx = (monthBaseStem + (m - 1)) % 10;
            // Month branches are fixed, with month 1 at 寅 and month 12 at 丑. Only the stems change
            // with the year.
            var monthBranchIdx = (2 + (m - 1)) % 12;
            var monthGan = ZiweiCodes.StemAt(monthGanIdx);
            var monthZhi = ZiweiCodes.BranchAt(monthBranchIdx);
            var monthPillar = ZiweiCodes.Kanji(monthGan) + ZiweiCodes.Kanji(monthZhi);

            // 月四化（月干ベース）
            var (mlu, mquan, mke, mji) = ResolveSihua(monthGan, chart.Profile, warnings: null);
            var flows = new List<SihuaEntry>();
            void AddM(string? star, SihuaKind kind)
            {
                if (string.IsNullOrEmpty(star)) return;
                var owner = chart.Palaces.FirstOrDefault(p => p.AllStars.Any(s => s.Name == star));
                flows.Add(new SihuaEntry(kind, star, owner?.Name ?? "（盤外）", owner?.Branch ?? branch));
            }
            AddM(mlu, SihuaKind.化禄);
            AddM(mquan, SihuaKind.化権);
            AddM(mke, SihuaKind.化科);
            AddM(mji, SihuaKind.化忌);

            var note = "流月命宮 " + ZiweiCodes.Kanji(branch);
            rows.Add(new MonthlyRow(year, m, monthPillar, branch, palace?.Name ?? "", flows, note));
        }
        return rows;
    }

    // ------------------------------------------------------------------
    //  流日（紫微斗数）
    // ------------------------------------------------------------------

    public IReadOnlyList<DayRow> BuildDailyFortunes(ZiweiChart chart, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // Months outside 1–12 give an empty list instead of an exception.
        if (month < 1 || month > 12) return Array.Empty<DayRow>();

        // 流日命宮は当該流月命宮から一日一宮ずつ順行する
        var monthlies = BuildMonthlyFortunes(chart, year);
        var monthly = monthlies.FirstOrDefault(x => x.Month == month) ?? monthlies[0];
        var monthBranchIdx = ZiweiCodes.Index(monthly.Branch);

        var rows = new List<DayRow>(30);
        // Always 30 rows, whatever the real length of the lunar month. Day 1 is the monthly life
        // palace and each day moves one branch forward, so day 13 returns to it.
        for (var day = 1; day <= 30; day++)
        {
            var idx = (monthBranchIdx + (day - 1)) % 12;
            var branch = ZiweiCodes.BranchAt(idx);
            var palace = chart.Palaces.FirstOrDefault(p => p.Branch == branch);
            rows.Add(new DayRow(year, month, day, branch, palace?.Name ?? "", Note: ""));
        }
        return rows;
    }

    // --- 格局（簡易判定、星情派の代表格）---
    private static IReadOnlyList<Geju> DetectGeju(IReadOnlyList<Palace> palaces, int mingIdx, IReadOnlyList<SihuaEntry> birthTransforms)
    {
        var result = new List<Geju>();

        // Uses First, so every branch reached here must have a palace; the twelve palaces built in
        // Calculate cover all of them.
        Palace At(int bi) => palaces.First(p => p.Branch == ZiweiCodes.BranchAt(((bi % 12) + 12) % 12));

        var ming = At(mingIdx);
        // 三方四正（命・財帛・官禄・遷移）
        var trineIdx = new[] { mingIdx, mingIdx + 4, mingIdx + 8, mingIdx + 6 };
        var trineMajor = new HashSet<string>();
        var trineAll = new HashSet<string>();
        var trineBranches = new HashSet<EarthBranch>();
        foreach (var ti in trineIdx)
        {
            var tp = At(ti);
            trineBranches.Add(tp.Branch);
            foreach (var s in tp.MajorStars) trineMajor.Add(s.Name);
            foreach (var s in tp.AllStars) trineAll.Add(s.Name);
        }

        // Every named star must be a major star somewhere in the four palaces, not necessarily in
        // the same one.
        bool HasInTrine(params string[] names) => names.All(trineMajor.Contains);

        var have = new HashSet<string>(ming.MajorStars.Select(s => s.Name));

        // 命無正曜
        if (ming.MajorStars.Count == 0)
            result.Add(new Geju("命無正曜", "命宮に主星がなく、対宮（遷移宮）の星を借りて読む配置。"));

        // 殺破狼格
        if (HasInTrine("七殺", "破軍", "貪狼"))
            result.Add(new Geju("殺破狼格", "七殺・破軍・貪狼が命宮の三方四正に会う。変化・開拓・転換の星群。"));

        // 機月同梁格
        if (HasInTrine("天機", "太陰", "天同", "天梁"))
            result.Add(new Geju("機月同梁格", "天機・太陰・天同・天梁が会う。堅実・事務・補佐・企画の適性。"));

        // 紫府同宮（命宮に紫微・天府が同宮）
        if (have.Contains("紫微") && have.Contains("天府"))
            result.Add(new Geju("紫府同宮格", "命宮に紫微・天府が同宮。安定し福厚とされる格。"));

        // 巨日同宮（命宮に巨門・太陽が同宮）
        if (have.Contains("巨門") && have.Contains("太陽"))
            result.Add(new Geju("巨日同宮格", "命宮に巨門・太陽が同宮。弁舌・公的な発信に縁。"));

        // 火貪格／鈴貪格（命宮に貪狼＋火星／鈴星が同宮）
        bool Among(params string[] names) => names.All(x => ming.AllStars.Any(s => s.Name == x));
        if (Among("貪狼", "火星"))
            result.Add(new Geju("火貪格", "命宮に貪狼・火星が同宮。急速な発展・好機をつかむ格。"));
        if (Among("貪狼", "鈴星"))
            result.Add(new Geju("鈴貪格", "命宮に貪狼・鈴星が同宮。瞬発的な発展の格。"));

        // 君臣慶會格（命宮に紫微＋三方四正に天府/天相、輔弼昌曲のいずれか…簡易）
        if (have.Contains("紫微") && (trineMajor.Contains("天府") || trineMajor.Contains("天相")))
        {
            var aux = new[] { "左輔", "右弼", "文昌", "文曲" };
            // The helper stars may sit in any of the four palaces and may be minor stars.
            if (aux.Any(trineAll.Contains))
                result.Add(new Geju("君臣慶會格", "命宮の紫微に天府・天相と左輔右弼・文昌文曲などの吉星が会う。輔佐に恵まれる貴格。"));
        }

        // 禄馬交馳（天馬＋禄存/生年化禄）
        if (trineAll.Contains("天馬"))
        {
            // 天馬 counts together with either 禄存 in the four palaces or a birth 化禄 whose star sits
            // on one of their branches.
            var luInTrine = trineAll.Contains("禄存") || birthTransforms.Any(t => t.Kind == SihuaKind.化禄 && trineBranches.Contains(t.Branch));
            if (luInTrine)
                result.Add(new Geju("禄馬交馳格", "天馬と禄存（または化禄）が会う。財運・行動力・移動の格。"));
        }

        // 三奇加会（化禄・化権・化科が三方四正に会う）
        var sanqi = birthTransforms.Where(t => t.Kind is SihuaKind.化禄 or SihuaKind.化権 or SihuaKind.化科).ToList();
        // Needs exactly three entries. When the 輔弼 setting removes the 化科, only two remain and
        // this pattern is never reported.
        if (sanqi.Count == 3 && sanqi.All(t => trineBranches.Contains(t.Branch)))
            result.Add(new Geju("三奇加会格", "化禄・化権・化科の三奇が命宮の三方四正に会う。才能と地位の貴格。"));

        return result;
    }

    // --- 命主・身主 ---
    // EarthBranch: 子=0…亥=11 (ZiweiCodes.Index と整合)

    private static string LifeMasterStar(int branchIdx) => branchIdx switch
    {
        0 => "貪狼", 1 => "巨門", 2 => "禄存", 3 => "文曲",
        4 => "廉貞", 5 => "武曲", 6 => "破軍", 7 => "武曲",
        8 => "廉貞", 9 => "文曲", 10 => "禄存", 11 => "巨門",
        _ => ""
    };

    /// <summary>
    /// Indexed by the birth year branch; both branches of each opposite pair share one star.
    /// </summary>
    private static string BodyMasterStar(int branchIdx) => branchIdx switch
    {
        0 or 6 => "火星", 1 or 7 => "天相", 2 or 8 => "天梁",
        3 or 9 => "天同", 5 or 11 => "天機", 4 or 10 => "文昌",
        _ => ""
    };

    // --- 各種テーブル ---

    private static (int Kui, int Yue) TianKuiYue(HeavenStem stem) => stem switch
    {
        HeavenStem.甲 or HeavenStem.戊 or HeavenStem.庚 => (1, 7),
        HeavenStem.乙 or HeavenStem.己 => (0, 8),
        HeavenStem.丙 or HeavenStem.丁 => (11, 9),
        HeavenStem.辛 => (6, 2),
        _ => (3, 5)
    };

    /// <summary>
    /// 禄存 branch per year stem; stems not listed, which leaves only 癸, go to 子 (0).
    /// </summary>
    private static int LuCun(HeavenStem stem) => stem switch
    {
        HeavenStem.甲 => 2, HeavenStem.乙 => 3, HeavenStem.丙 => 5,
        HeavenStem.戊 => 5, HeavenStem.丁 => 6, HeavenStem.己 => 6,
        HeavenStem.庚 => 8, HeavenStem.辛 => 9, HeavenStem.壬 => 11,
        _ => 0
    };

    /// <summary>
    /// The start branch for 火星 and 鈴星 depends on which group of three year branches the birth year
    /// falls in, and the hour then counts from there.
    /// </summary>
    private static (int Fire, int Bell) FireBellStarts(EarthBranch yearBranch)
    {
        var y = ZiweiCodes.Index(yearBranch);
        if (y is 2 or 6 or 10) return (1, 3);
        if (y is 0 or 4 or 8) return (2, 10);
        if (y is 1 or 5 or 9) return (3, 10);
        return (9, 10);
    }

    /// <summary>
    /// The ForwardUnified mode always counts forward. Otherwise yang-male and yin-female count forward, and
    /// anyone not recorded as male is treated as female.
    /// </summary>
    private static int FireBellSign(Gender gender, HeavenStem yearStem, FireBellDirectionMode mode)
    {
        if (mode == FireBellDirectionMode.ForwardUnified) return 1;
        var yang = ZiweiCodes.IsYang(yearStem);
        var male = gender == Gender.Male;
        return (yang && male) || (!yang && !male) ? 1 : -1;
    }

    /// <summary>
    /// Same grouping of year branches as FireBellStarts, with one 天馬 branch for each group.
    /// </summary>
    private static int TianMa(EarthBranch yearBranch)
    {
        var y = ZiweiCodes.Index(yearBranch);
        if (y is 2 or 6 or 10) return 8;
        if (y is 0 or 4 or 8) return 2;
        if (y is 1 or 5 or 9) return 11;
        return 5;
    }

    // --- 四化 ---

    private static (string? Lu, string? Quan, string? Ke, string? Ji) ResolveSihua(HeavenStem stem, CalculationProfile calc, List<string>? warnings)
    {
        var (lu, quan, baseKe, baseJi) = ZiweiStarTables.SihuaStandard[ZiweiCodes.Index(stem)];

        var ke = baseKe;
        var ji = baseJi;

        // 庚干：流派差
        if (stem == HeavenStem.庚)
        {
            // For 庚 the 化科 and 化忌 come from the chosen school, replacing the standard pair.
            var (gk, gj) = ZiweiStarTables.GengKeJi(calc.GengSihua);
            ke = gk; ji = gj;
            warnings?.Add($"庚干四化は流派差があり、{calc.GengSihua}（化科={gk}・化忌={gj}）を採用しました（要監修）。");
        }

        // 輔弼不化科
        if (calc.FuBiSihua == FuBiSihuaMode.Disabled)
        {
            // Blanking the 化科 to an empty string makes every caller skip it, so no entry is
            // created for it anywhere.
            if (stem == HeavenStem.戊 && ke == "右弼") { ke = ""; warnings?.Add("輔弼不化科の流派設定のため、戊干の右弼化科を立てませんでした。"); }
            if (stem == HeavenStem.壬 && ke == "左輔") { ke = ""; warnings?.Add("輔弼不化科の流派設定のため、壬干の左輔化科を立てませんでした。"); }
        }

        return (lu, quan, ke, ji);
    }

    private static LuckDirection DecadeDirection(Gender gender, HeavenStem yearStem)
    {
        // An unknown gender returns Unknown here, but Calculate still steps backward in that case
        // because only Forward maps to +1.
        if (gender == Gender.Unknown) return LuckDirection.Unknown;
        var yang = ZiweiCodes.IsYang(yearStem);
        var male = gender == Gender.Male;
        return (yang && male) || (!yang && !male)
            ? LuckDirection.Forward
            : LuckDirection.Backward;
    }

    // --- 相性分析 ---

    public ZiweiCompatibilityResult Analyze(ZiweiChart a, ZiweiChart b) => ZiweiCompatibilityAnalyzer.Analyze(a, b);
}
