/*
 * Display-only records for a flying-star map: one cell per palace carrying its mark lists and
 * Ming/Body flags, plus directed arrows naming both palaces.
 */
namespace ZiweiPro.Presentation.Models;

/// <summary>飛星図の1マス。宮位の項目列（生年四化・自化の☆/卍）。表示専用。</summary>
public sealed record FlyingStarMapNode(
    int Index,
    string Branch,
    string PalaceName,
    bool IsMing,
    bool IsBody,
    IReadOnlyList<string> BirthMarks,
    IReadOnlyList<string> SelfMarks);

/// <summary>飛星図の矢印（宮位から宮位へ）。表示専用。</summary>
public sealed record FlyingStarMapArrow(
    int FromIndex,
    int ToIndex,
    string Kind,
    string StarName,
    string FromPalaceName,
    string ToPalaceName);

/// <summary>
/// Groups the cells and arrows into the single value the map view binds to.
/// </summary>
public sealed record FlyingStarMapModel(IReadOnlyList<FlyingStarMapNode> Nodes, IReadOnlyList<FlyingStarMapArrow> Arrows);
