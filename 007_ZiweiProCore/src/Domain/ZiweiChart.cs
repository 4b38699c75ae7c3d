/*
 * Holds one computed birth chart as an immutable record, with palace lookups that search the
 * Palaces list by earthly branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZiweiPro.Core.Domain;

public sealed record ZiweiChart(
    BirthProfile Input,
    CalculationProfile Profile,
    LunarDate Lunar,
    DateTime EffectiveDateTime,
    string EffectiveTimeNote,
    string FiveElementClass,
    int FiveElementClassNumber,
    EarthBranch MingBranch,
    EarthBranch BodyBranch,
    EarthBranch ZiweiBranch,
    IReadOnlyList<Palace> Palaces,
    IReadOnlyList<SihuaEntry> BirthTransformations,
    LuckDirection DecadeDirection,
    IReadOnlyList<DecadeRow> Decades,
    IReadOnlyList<AnnualRow> Annuals,
    IReadOnlyList<FlyTransform> FlyingTransforms,
    IReadOnlyList<Geju> Patterns,
    string LifeMaster,
    string BodyMaster,
    IReadOnlyList<string> Warnings,
    string MasterVersion)
{
    /// <summary>
    /// These lookups use First, which scans Palaces on every call and throws
    /// InvalidOperationException when no palace has the branch. Palaces must therefore hold every
    /// branch the record names. If a branch appears twice, the earliest palace in the list wins.
    /// </summary>
    public Palace MingPalace => Palaces.First(p => p.Branch == MingBranch);
    public Palace BodyPalace => Palaces.First(p => p.Branch == BodyBranch);
    public Palace PalaceAt(EarthBranch branch) => Palaces.First(p => p.Branch == branch);
    public string RuleSetId => Profile.RuleSetId;
}
