namespace ZiweiPro.Core.Domain;

// ── 四化飛星 ──────────────────────────────────────────────────────────────
public sealed record FlyTransform(
    string       FromPalace,
    EarthBranch       FromBranch,
    string       ToPalace,
    EarthBranch       ToBranch,
    SihuaKind    Kind,
    string       StarName);
