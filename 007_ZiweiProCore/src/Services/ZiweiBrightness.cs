/*
 * The standard brightness table (廟旺利陥) of the fourteen major stars, following the iztro
 * convention. Each row lists the twelve branches starting from 寅, as the classical tables do;
 * Of converts the caller's 子=0 branch index. Stars without a row give Unknown.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Core.Services;

/// <summary>星の廟旺（地支ごとの明るさ）。</summary>
public static class ZiweiBrightness
{
    // 寅 卯 辰 巳 午 未 申 酉 戌 亥 子 丑
    private static readonly Dictionary<string, string> Rows = new()
    {
        ["紫微"] = "旺旺得旺廟廟旺旺得旺平廟",
        ["天機"] = "得旺利平廟陥得旺利平廟陥",
        ["太陽"] = "旺廟旺旺旺得得陥不陥陥不",
        ["武曲"] = "得利廟平旺廟得利廟平旺廟",
        ["天同"] = "利平平廟陥不旺平平廟旺不",
        ["廉貞"] = "廟平利陥平利廟平利陥平利",
        ["天府"] = "廟得廟得旺廟得旺廟得廟廟",
        ["太陰"] = "旺陥陥陥不不利不旺廟廟廟",
        ["貪狼"] = "平利廟陥旺廟平利廟陥旺廟",
        ["巨門"] = "廟廟陥旺旺不廟廟陥旺旺不",
        ["天相"] = "廟陥得得廟得廟陥得得廟廟",
        ["天梁"] = "廟廟廟陥廟旺陥得廟陥廟旺",
        ["七殺"] = "廟旺廟平旺廟廟廟廟平旺廟",
        ["破軍"] = "得陥旺平廟旺得陥旺平廟旺",
    };

    /// <summary>branchIndex は子=0〜亥=11（範囲外は折り返す）。表に無い星は Unknown。</summary>
    public static StarBrightness Of(string starName, int branchIndex)
    {
        if (starName is null || !Rows.TryGetValue(starName, out var row)) return StarBrightness.Unknown;
        var fromTiger = ((branchIndex - 2) % 12 + 12) % 12;
        return Enum.TryParse<StarBrightness>(row[fromTiger].ToString(), out var b) ? b : StarBrightness.Unknown;
    }
}
