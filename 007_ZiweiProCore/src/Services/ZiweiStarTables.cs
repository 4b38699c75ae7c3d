/*
 * Holds the lookup tables that place stars in a chart. They give the tiger-lead stem of the first
 * month, the five-element class of a stem–branch pair, the branch where the Ziwei star sits by
 * lunar day and class, and the four transformations for each stem. FiveElementClassNumber yields
 * the class from 2 to 6 that ZiweiBranchIndex expects, and ZiweiBranchIndex turns it into a column
 * from 0 to 4. Every table is built once during type initialisation and is only read afterwards.
 */
using System;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>
/// 紫微斗数の配置に使う数表（五虎遁・六十納音の五行局・紫微星の配置・四化）。
/// </summary>
internal static class ZiweiStarTables
{
    /// <summary>
    /// 年天干→寅月の天干（虎頭）。甲己→丙寅、乙庚→戊寅、丙辛→庚寅、丁壬→壬寅、戊癸→甲寅。
    /// </summary>
    public static int TigerLeadStemIndex(HeavenStem yearStem) => (ZiweiCodes.Index(yearStem) % 5) switch
    {
        0 => 2, // 甲・己 → 丙
        1 => 4, // 乙・庚 → 戊
        2 => 6, // 丙・辛 → 庚
        3 => 8, // 丁・壬 → 壬
        _ => 0, // 戊・癸 → 甲
    };

    /// <summary>
    /// 干支 → 五行局の数（2〜6）。
    /// </summary>
    public static int FiveElementClassNumber(int stemIndex, int branchIndex)
    {
        // The 60-entry table is indexed by the cycle number, so a stem and branch of different
        // parity throw before the lookup.
        var index = SexagenaryIndex(stemIndex, branchIndex);
        return NayinClassFull[index];
    }

    /// <summary>
    /// 干と支から六十干支の番号（0〜59）を求める。成り立たない組み合わせなら例外。
    /// </summary>
    public static int SexagenaryIndex(int stemIndex, int branchIndex)
    {
        // Searches for the one number below 60 whose remainders by 10 and 12 match the stem and
        // branch. For example, stem 2 with branch 2 gives 2, and stem 0 with branch 10 gives 10.
        // No such number exists when the stem and branch differ in parity.
        for (var i = 0; i < 60; i++)
        {
            // Adding 10 and 12 before the second modulo lets negative or oversized indices wrap
            // into range instead of failing.
            if (i % 10 == ((stemIndex % 10) + 10) % 10
                && i % 12 == ((branchIndex % 12) + 12) % 12)
                return i;
        }
        throw new InvalidOperationException($"不正な干支の組: stem={stemIndex}, branch={branchIndex}");
    }

    /// <summary>
    /// Any number outside 2–6 yields the fallback name instead of throwing.
    /// </summary>
    public static string FiveElementClassName(int classNumber) => classNumber switch
    {
        2 => "水二局",
        3 => "木三局",
        4 => "金四局",
        5 => "土五局",
        6 => "火六局",
        _ => "不明局",
    };

    // 納音の五行 → 五行局: 木=三(3) 火=六(6) 土=五(5) 金=四(4) 水=二(2)

    /// <summary>
    /// 六十干支（0〜59）→ 納音の五行局。
    /// </summary>
    private static readonly int[] NayinClassFull =
    [
        4,4,6,6,3,3,5,5,4,4,6,6,2,2,5,5,4,4,3,3,2,2,5,5,6,6,3,3,2,2,4,4,6,6,3,3,5,5,4,4,6,6,2,2,5,5,4,4,3,3,2,2,5,5,6,6,3,3,2,2
    ];

    /// <summary>
    /// 旧暦の日（1〜30）× 五行局（二局〜六局）→ 紫微星を置く地支のインデックス（子=0）。
    /// </summary>
    private static int[,] BuildZiweiTable()
    {
        var raw = new[]
        {
            new[] {"丑","辰","亥","午","酉"}, new[] {"寅","丑","辰","亥","午"},
            new[] {"寅","寅","丑","辰","亥"}, new[] {"卯","巳","寅","丑","辰"},
            new[] {"卯","寅","子","寅","丑"}, new[] {"辰","卯","巳","未","寅"},
            new[] {"辰","午","寅","子","戌"}, new[] {"巳","卯","卯","巳","未"},
            new[] {"巳","辰","丑","寅","子"}, new[] {"午","未","午","卯","巳"},
            new[] {"午","辰","卯","申","寅"}, new[] {"未","巳","辰","丑","卯"},
            new[] {"未","申","寅","午","亥"}, new[] {"申","巳","未","卯","申"},
            new[] {"申","午","辰","辰","丑"}, new[] {"酉","酉","巳","酉","午"},
            new[] {"酉","午","卯","寅","卯"}, new[] {"戌","未","申","未","辰"},
            new[] {"戌","戌","巳","辰","子"}, new[] {"亥","未","午","巳","酉"},
            new[] {"亥","申","辰","戌","寅"}, new[] {"子","亥","酉","卯","未"},
            new[] {"子","申","午","申","辰"}, new[] {"丑","酉","未","巳","巳"},
            new[] {"丑","子","巳","午","丑"}, new[] {"寅","酉","戌","亥","戌"},
            new[] {"寅","戌","未","辰","卯"}, new[] {"卯","丑","申","酉","申"},
            new[] {"卯","戌","午","午","巳"}, new[] {"辰","亥","亥","未","午"},
        };

        // Row 0 stays unused so the lunar day can index the table directly; rows 1–30 hold raw[day
        // - 1].
        var table = new int[31, 5];
        for (var day = 1; day <= 30; day++)
        {
            for (var level = 0; level < 5; level++)
                table[day, level] = BranchIndexOf(raw[day - 1][level]);
        }
        return table;
    }

    /// <summary>
    /// 旧暦の日と五行局の数から、紫微星を置く地支のインデックス（子=0）を返す。日は 1〜30 に丸める。
    /// </summary>
    public static int ZiweiBranchIndex(int day, int classNumber)
    {
        // A class outside 2–6 gives a column outside 0–4, and the array access then throws
        // IndexOutOfRangeException. A day of 0 or 31 is clamped to 1 or 30.
        var level = classNumber - 2;
        var d = Math.Clamp(day, 1, 30);
        return ZiweiTable[d, level];
    }

    /// <summary>
    /// Built once during type initialisation; an unknown branch string in raw would make
    /// BranchIndexOf throw there.
    /// </summary>
    private static readonly int[,] ZiweiTable = BuildZiweiTable();

    private static int BranchIndexOf(string kanji) => kanji switch
    {
        "子" => 0, "丑" => 1, "寅" => 2, "卯" => 3,
        "辰" => 4, "巳" => 5, "午" => 6, "未" => 7,
        "申" => 8, "酉" => 9, "戌" => 10, "亥" => 11,
        _ => throw new ArgumentOutOfRangeException(nameof(kanji), kanji, "不正な地支")
    };

    // ---------------------------------------------------------------
    // 四化・標準版: 十干（甲〜癸）→ [化禄, 化権, 化科, 化忌] の星。
    // 庚の化科・化忌は流派で分かれるため空にしてある（GengKeJi を参照）。
    // ---------------------------------------------------------------

    public static readonly (string Lu, string Quan, string Ke, string Ji)[] SihuaStandard =
    [
        ("廉貞", "破軍", "武曲", "太陽"), // 甲
        ("天機", "天梁", "紫微", "太陰"), // 乙
        ("天同", "天機", "文昌", "廉貞"), // 丙
        ("太陰", "天同", "天機", "巨門"), // 丁
        ("貪狼", "太陰", "右弼", "天機"), // 戊
        ("武曲", "貪狼", "天梁", "文曲"), // 己
        ("太陽", "武曲", "",     ""   ),  // 庚
        ("巨門", "太陽", "文曲", "文昌"), // 辛
        ("天梁", "紫微", "左輔", "武曲"), // 壬
        ("破軍", "巨門", "太陰", "貪狼"), // 癸
    ];

    /// <summary>庚干の四化のうち流派で分かれる 2 星を流派ごとに返す。</summary>
    public static (string KeStar, string JiStar) GengKeJi(GengSihuaMode mode) => mode switch
    {
        GengSihuaMode.Feixing => ("太陰", "天同"),
        GengSihuaMode.ZhongzhouLu => ("天同", "太陰"),
        GengSihuaMode.WangTingzhi => ("天府", "天同"),
        GengSihuaMode.North => ("天同", "天相"),
        _ => ("太陰", "天同"),
    };
}
