namespace ZiweiPro.Core.Domain;

// ── 四化項目 ──────────────────────────────────────────────────────────────
public sealed record SihuaEntry(
    SihuaKind Kind,
    string    StarName,
    string    PalaceName,
    EarthBranch    Branch);
