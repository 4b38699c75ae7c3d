/*
 * What every report page builder needs: the practitioner's profile, trial state, font family, the
 * design theme with its palette and the two trial texts (the page watermark and the footer prefix).
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

public sealed record PdfReportContext(
    PractitionerProfile Profile,
    bool IsTrial,
    string FontName,
    ReportDesignTheme DesignTheme,
    string TrialWatermarkMain,
    string TrialWatermarkFooter)
{
    public PdfPalette Palette => DesignTheme.Palette;

    /// <summary>Premium inner-page decoration (striped tables); this build is Premium.</summary>
    public bool PremiumInnerPages { get; init; } = true;
}
