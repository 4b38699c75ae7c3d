/*
 * Holds two people's names with their relations, theme score rows and complement, clash and
 * summary notes.
 */
using System.Collections.Generic;

namespace ZiweiPro.Core.Domain;

public sealed record ZiweiCompatibilityResult(
    string NameA, string NameB,
    IReadOnlyList<CompatibilityRelation> Relations,
    IReadOnlyList<CompatibilityScoreRow> Themes,
    string ComplementNote, string ClashNote, string Summary);
