/*
 * Immutable set of chart calculation rule choices, each with a default option, plus derived
 * display and signature strings.
 */
namespace ZiweiPro.Core.Domain;

public sealed record CalculationProfile(
    string RuleSetId,
    string DisplayName,
    YearBoundaryMode YearBoundary = YearBoundaryMode.LunarNewYear,
    GengSihuaMode GengSihua = GengSihuaMode.Feixing,
    FuBiSihuaMode FuBiSihua = FuBiSihuaMode.Enabled,
    NightZiMode NightZi = NightZiMode.SameDay,
    LeapMonthMode LeapMonth = LeapMonthMode.Split15,
    TrueSolarTimeMode TrueSolarTime = TrueSolarTimeMode.Off,
    FireBellDirectionMode FireBellDirection = FireBellDirectionMode.ForwardUnified,
    BrightnessTableMode BrightnessTable = BrightnessTableMode.IztroStandard,
    PalaceNamingMode PalaceNaming = PalaceNamingMode.Modern,
    SchoolMode School = SchoolMode.Feixing)
{
    /// <summary>
    /// Classic naming yields 奴僕宮, and every other naming mode yields 交友宮.
    /// </summary>
    public string FriendsPalaceName => PalaceNaming == PalaceNamingMode.Classic ? "奴僕宮" : "交友宮";

    /// <summary>
    /// Enum values print by member name, e.g. school=Feixing with the defaults; PalaceNaming is not
    /// included, so it never changes the signature.
    /// </summary>
    public string RulesetSignature =>
        $"ziwei.v1;school={School};year={YearBoundary};geng={GengSihua};fubi={FuBiSihua};nightzi={NightZi};" +
        $"leap={LeapMonth};tst={TrueSolarTime};firebell={FireBellDirection};bright={BrightnessTable}";
}
