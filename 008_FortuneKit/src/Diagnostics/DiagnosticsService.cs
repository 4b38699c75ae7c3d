/*
 * The first-run checks: OS, runtime, CPU, memory, data folder, free disk space, local AI model and
 * llama.cpp's server. Only the data folder is required (the product cannot save without it); the
 * others inform. The local model is recommended when it can run and the machine has at least
 * 4 GB of memory; otherwise the offline paths are.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Diagnostics;

public enum LocalAiMode
{
    Offline,
    LocalModel
}

public sealed record DiagnosticsCheck(string Name, string Detail, bool Passed, bool Required);

public sealed record DiagnosticsReport(IReadOnlyList<DiagnosticsCheck> Checks, LocalAiMode RecommendedAiMode);

public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

public sealed class DiagnosticsService : IDiagnosticsService
{
    private const long MinimumAiMemoryBytes = 4L << 30;
    private const long MinimumFreeDiskBytes = 1L << 30;
    private readonly IEnvironmentProbe _probe;
    private readonly LlamaServerHost _localAi;

    public DiagnosticsService(IEnvironmentProbe probe, LlamaServerHost localAi)
    {
        _probe = probe;
        _localAi = localAi;
    }

    public DiagnosticsReport Run()
    {
        long memory = _probe.TotalMemoryBytes;
        long? free = _probe.FreeDiskBytes();
        bool writable = _probe.CanWriteDataFolder();
        var model = _localAi.ModelPath;
        var server = _localAi.ServerPath;
        var checks = new List<DiagnosticsCheck>
        {
            new("OS", _probe.OsDescription, true, false),
            new("実行環境", _probe.RuntimeDescription, true, false),
            new("CPU", $"{_probe.ProcessorCount}コア", true, false),
            new("メモリ", Gb(memory) + (memory < MinimumAiMemoryBytes ? "（軽量AIには不足）" : ""), memory >= MinimumAiMemoryBytes, false),
            new("データ保存先", _probe.DataFolder + (writable ? "（書き込み可）" : "（書き込みできません）"), writable, true),
            new("空き容量", free is { } f ? Gb(f) : "不明", free is not { } g || g >= MinimumFreeDiskBytes, false),
            _localAi.IsDisabled
                ? new("軽量AIモデル", "無効に設定されています（オフライン整形で動作します）", false, false)
                : new("軽量AIモデル", model is null ? "未配置（オフライン整形で動作します）" : Path.GetFileName(model), model is not null, false),
            new("AIサーバー（llama-server）", server is null ? "未検出" : server, server is not null, false),
        };
        var mode = _localAi.IsAvailable() && memory >= MinimumAiMemoryBytes ? LocalAiMode.LocalModel : LocalAiMode.Offline;
        return new DiagnosticsReport(checks, mode);
    }

    private static string Gb(long bytes) => $"{bytes / (double)(1L << 30):0.0} GB";
}
