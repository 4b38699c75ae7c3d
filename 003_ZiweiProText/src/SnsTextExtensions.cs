/*
 * Declares immutable value records carrying the fields of daily and monthly social-media cards.
 */
using System;

namespace ZiweiPro.Text;

public sealed record SnsTodayFlowCard(
    DateOnly Date,
    string PalaceName,
    string BranchKanji,
    string Note);

public sealed record SnsMonthlyThemeCard(
    int Year,
    int Month,
    string PalaceName,
    string StemBranch,
    string SihuaSummary);
