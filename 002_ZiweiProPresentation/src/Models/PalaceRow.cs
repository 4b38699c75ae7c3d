namespace ZiweiPro.Presentation.Models;

/// <summary>
/// One roster row of the selected customer's 命盘 (12-palace) detail pane:
/// palace name, stem+branch, major/minor stars, twelve stage
/// (<see cref="TwelveStage"/>) and 博士12星 Boshi star (<see cref="Boshi"/>).
/// Every column is an already-resolved, human-readable field.
/// </summary>
public sealed record PalaceRow(
    string PalaceName,
    string AltName,
    string Branch,
    string StemBranch,
    string MajorStars,
    string MinorStars,
    string DecadeAge,
    string Marker,
    string TwelveStage,
    string Boshi);
