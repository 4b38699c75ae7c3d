/*
 * Polishing of reading texts. OfflineTextPolisher tidies the text by fixed rules (line endings,
 * trailing and repeated spaces, repeated punctuation, one blank line at most, a blank line before
 * each 【…】 heading) and adds the product's closing sentence once. LlamaServerTextPolisher sends
 * each section body to the local model with the product's system prompt and keeps every heading
 * line as written; with no model, or when the model gives no answer, it hands the whole text to
 * the fallback polisher and says so in the notes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

/// <summary>The polished text, whether the local model produced it, a status line and notes.</summary>
public sealed record LocalPolishResult(string Text, bool UsedLocalModel, string Mode, IReadOnlyList<string> Notes);

public interface ILocalTextPolisher
{
    Task<LocalPolishResult> PolishAsync(string text, CancellationToken ct = default);
}

public sealed partial class OfflineTextPolisher : ILocalTextPolisher
{
    private readonly string _closingSentence;

    public OfflineTextPolisher(string closingSentence) => _closingSentence = closingSentence;

    public Task<LocalPolishResult> PolishAsync(string text, CancellationToken ct = default)
    {
        var tidied = Tidy(text);
        if (_closingSentence.Length > 0 && !tidied.Contains(_closingSentence, StringComparison.Ordinal))
            tidied = tidied.Length == 0 ? _closingSentence : tidied + "\n\n" + _closingSentence;
        return Task.FromResult(new LocalPolishResult(tidied, false, "オフライン整形（定型の整え）",
            ["空白・改行・句読点の重なりを整え、締めの一文を添えました。"]));
    }

    internal static string Tidy(string text)
    {
        var sb = new StringBuilder();
        bool pendingBlank = false;
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = RepeatedPunctuation().Replace(SpaceRun().Replace(raw.TrimEnd(), " "), "$1");
            if (line.Trim().Length == 0)
            {
                pendingBlank = sb.Length > 0;
                continue;
            }
            if (sb.Length > 0)
                sb.Append(pendingBlank || IsHeading(line) ? "\n\n" : "\n");
            sb.Append(line);
            pendingBlank = false;
        }
        return sb.ToString();
    }

    internal static bool IsHeading(string line) => line.TrimStart().StartsWith('【') && line.Contains('】');

    [GeneratedRegex("(?<=\\S)[ \\t]{2,}")]
    private static partial Regex SpaceRun();

    [GeneratedRegex("([。、！？])\\1+")]
    private static partial Regex RepeatedPunctuation();
}

public sealed class LlamaServerTextPolisher : ILocalTextPolisher
{
    private readonly LlamaServerHost _host;
    private readonly string _systemPrompt;
    private readonly ILocalTextPolisher _fallback;

    public LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, ILocalTextPolisher fallback)
    {
        _host = host;
        _systemPrompt = systemPrompt;
        _fallback = fallback;
    }

    public async Task<LocalPolishResult> PolishAsync(string text, CancellationToken ct = default)
    {
        if (!_host.IsAvailable())
            return await FallbackAsync(text, "軽量AIが利用できないため、オフライン整形で仕上げました。", ct).ConfigureAwait(false);

        // A small model keeps a section far better than a whole reading, and the headings then
        // cannot be lost: they are copied, only the bodies go to the model.
        var sections = new List<(string? Heading, string Body)>();
        string? heading = null;
        var body = new StringBuilder();
        foreach (var line in OfflineTextPolisher.Tidy(text).Split('\n'))
        {
            if (OfflineTextPolisher.IsHeading(line))
            {
                if (heading is not null || body.Length > 0) sections.Add((heading, body.ToString().Trim()));
                heading = line;
                body.Clear();
            }
            else
            {
                body.Append(line).Append('\n');
            }
        }
        sections.Add((heading, body.ToString().Trim()));

        var parts = new List<string>();
        foreach (var (sectionHeading, sectionBody) in sections)
        {
            string polished = "";
            if (sectionBody.Length > 0)
            {
                var reply = await _host.CompleteAsync(_systemPrompt, sectionBody,
                    Math.Min(4096, sectionBody.Length * 2 + 64), 0.2, ct).ConfigureAwait(false);
                if (reply is null)
                    return await FallbackAsync(text, "軽量AIから応答がなかったため、オフライン整形で仕上げました。", ct).ConfigureAwait(false);
                polished = reply;
            }
            parts.Add(sectionHeading is null ? polished : (sectionHeading + "\n" + polished).TrimEnd());
        }
        return new LocalPolishResult(string.Join("\n\n", parts.Where(p => p.Length > 0)), true,
            "軽量AI（このPC内）で整えました",
            [$"モデル: {Path.GetFileName(_host.ModelPath)}", $"{sections.Count(s => s.Body.Length > 0)}節を整えました。"]);
    }

    private async Task<LocalPolishResult> FallbackAsync(string text, string note, CancellationToken ct)
    {
        var result = await _fallback.PolishAsync(text, ct).ConfigureAwait(false);
        return result with { Notes = [note, .. result.Notes] };
    }
}
