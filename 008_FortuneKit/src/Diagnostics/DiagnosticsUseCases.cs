/*
 * The first-run diagnostics as the shell shows them (one line per check, then the recommended AI
 * mode) and where work starts: the diagnostics screen while a required check fails, otherwise the
 * dashboard when activated or when the product allows a trial, else the activation screen.
 */
namespace FortuneKit.Diagnostics;

public sealed record FirstDiagnosticsResult(IReadOnlyList<string> Lines, LocalAiMode RecommendedAiMode, bool CanStart);

public enum StartupRoute
{
    Diagnostics,
    Dashboard,
    Activation
}

public sealed class RunFirstDiagnosticsUseCase
{
    private readonly IDiagnosticsService _diagnostics;

    public RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics) => _diagnostics = diagnostics;

    public FirstDiagnosticsResult Execute()
    {
        var report = _diagnostics.Run();
        var lines = report.Checks
            .Select(c => $"{(c.Passed ? "✓" : c.Required ? "✗" : "△")} {c.Name}: {c.Detail}")
            .Append("推奨AIモード: " + (report.RecommendedAiMode == LocalAiMode.LocalModel ? "軽量AI（このPC内）" : "オフライン（定型の整え・定型文）"))
            .ToList();
        return new FirstDiagnosticsResult(lines, report.RecommendedAiMode, report.Checks.All(c => c.Passed || !c.Required));
    }
}

public sealed class GetStartupRouteUseCase
{
    public StartupRoute Execute(FirstDiagnosticsResult diagnostics, bool isActivated, bool allowTrialUsage) =>
        !diagnostics.CanStart ? StartupRoute.Diagnostics
        : isActivated || allowTrialUsage ? StartupRoute.Dashboard
        : StartupRoute.Activation;
}
