/*
 * Records for a palace, its self-transformations and named chart patterns; a palace joins its
 * major and minor stars and formats its self-transformations into one space-separated label.
 */
namespace ZiweiPro.Core.Domain;

// ── 自化 ─────────────────────────────────────────────────────────────────
public sealed record SelfTransform(SihuaKind Kind, string StarName);

// ── 宮位 ─────────────────────────────────────────────────────────────────
public sealed record Palace(
    string         Name,
    string         AltName,
    EarthBranch         Branch,
    string         StemBranch,
    bool           IsBodyPalace,
    IReadOnlyList<Star> MajorStars,
    IReadOnlyList<Star> MinorStars,
    int            DecadeStartAge,
    int            DecadeEndAge,
    string         Note = "",
    IReadOnlyList<SelfTransform> SelfTransforms = null!,
    string TwelveStage = "",
    string BoshiStar = "")
{
    /// <summary>
    /// Major stars come before minor ones, and the sequence is rebuilt on each enumeration.
    /// </summary>
    public IEnumerable<Star> AllStars
        => MajorStars.Concat(MinorStars);

    /// <summary>
    /// A null or empty list gives an empty string; otherwise each entry uses the character at index
    /// 1 of its kind's enum name, so that name needs at least two characters.
    /// </summary>
    public string SelfTransformLabel
        => SelfTransforms?.Count > 0
           ? string.Join(" ", SelfTransforms.Select(t => $"自{t.Kind.ToString()[1]}({t.StarName})"))
           : "";
}

// ── 格局 ─────────────────────────────────────────────────────────────────
public sealed record Geju(string Name, string Detail);
