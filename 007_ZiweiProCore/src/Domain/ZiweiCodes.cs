/*
 * Basic chart codes for branches and stems: lookup of their characters, index conversion with
 * wrap-around, yin-yang parity and a branch's three related palaces, plus the enums for
 * transformations, brightness and luck direction. Conversions use each enum's integer value as its
 * place in the twelve- or ten-step cycle, so the enums and name lists must keep the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZiweiPro.Core.Domain;

/// <summary>紫微斗数的基础编码：十二地支、十天干、各类代码。</summary>
public static class ZiweiCodes
{
    public static readonly IReadOnlyList<string> BranchNames = ["子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"];
    public static readonly IReadOnlyList<string> StemNames = ["甲", "乙", "丙", "丁", "戊", "己", "庚", "辛", "壬", "癸"];
    public static string Kanji(this EarthBranch branch) => BranchNames[(int)branch];
    public static string Kanji(this HeavenStem stem) => StemNames[(int)stem];

    public static int Index(this EarthBranch branch) => (int)branch;
    public static int Index(this HeavenStem stem) => (int)stem;
    /// <summary>
    /// Wraps any integer, negatives included, into range; for example -1 gives ((-1 % 12) + 12) %
    /// 12 = 11, which is 亥.
    /// </summary>
    public static EarthBranch BranchAt(int index) => (EarthBranch)(((index % 12) + 12) % 12);
    public static HeavenStem StemAt(int index) => (HeavenStem)(((index % 10) + 10) % 10);
    /// <summary>
    /// Even positions count as yang, so 子 (0) is yang and 丑 (1) is yin.
    /// </summary>
    public static bool IsYang(this EarthBranch branch) => (int)branch % 2 == 0;
    public static bool IsYang(this HeavenStem stem) => (int)stem % 2 == 0;

    /// <summary>与一宫相关的关键相对宫：三方四正。</summary>
    public static IEnumerable<(string Label, EarthBranch Branch)> ThreeFangSiZheng(EarthBranch branch)
    {
        var idx = branch.Index();
        // For 寅 (2) this yields 午 (6), 戌 (10) and the opposite 申 (8), with BranchAt wrapping the
        // offsets.
        yield return ("三合（順）", BranchAt(idx + 4));
        yield return ("三合（逆）", BranchAt(idx + 8));
        yield return ("対宮", BranchAt(idx + 6));
    }
}

// ---------- 地支与天干 ----------
public enum EarthBranch { 子, 丑, 寅, 卯, 辰, 巳, 午, 未, 申, 酉, 戌, 亥 }
public enum HeavenStem { 甲, 乙, 丙, 丁, 戊, 己, 庚, 辛, 壬, 癸 }

// ---------- 四化、亮度与大限方向 ----------
public enum SihuaKind { None, 化禄, 化権, 化科, 化忌 }
public enum StarBrightness { 廟, 旺, 得, 利, 平, 不, 陥, Unknown }
public enum LuckDirection { Unknown, Forward, Backward }
