/*
 * SNS post drafts from a chart's topic summary ("／"-separated facts) and hashtag seeds. The
 * offline composer lays the facts out under a fixed title and closing line; the llama-server
 * generator asks the local model for the wording and falls back to the composer when no model can
 * run or it gives no answer. The hashtags are always built from the seeds. Forbidden terms (client
 * names) are masked with 〇〇 in what goes to the model and in every draft, together with each of
 * their space-separated parts of two or more characters (surname, given name); seeds holding one
 * are dropped.
 */
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

public sealed record SocialPostRequest(string TopicSummary, IReadOnlyList<string> HashtagSeeds, IReadOnlyList<string>? ForbiddenTerms);

public sealed record SocialPostDraft(string Text, string Mode);

public interface ISocialPostGenerator
{
    Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken ct = default);
}

public sealed class OfflineSocialPostComposer
{
    private const string Mask = "〇〇";

    public SocialPostDraft Compose(SocialPostRequest request)
    {
        var facts = Scrub(request.TopicSummary, request.ForbiddenTerms)
            .Split('／', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(f => "・" + f.Replace(": ", "："));
        var text = "【今日の鑑定メモ】\n" + string.Join("\n", facts) +
                   "\n\n同じ星回りでも、読み解きは一人ひとり異なります。ご相談はお気軽にどうぞ。";
        return new SocialPostDraft(WithHashtags(text, request), "定型文で下書きを作成しました（オフライン）");
    }

    internal static string WithHashtags(string text, SocialPostRequest request)
    {
        var tags = request.HashtagSeeds
            .Select(s => "#" + Regex.Replace(s, @"\s+", "").TrimStart('#', '＃'))
            .Where(t => t.Length > 1 && Scrub(t, request.ForbiddenTerms) == t)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return tags.Count == 0 ? text : text + "\n\n" + string.Join(" ", tags);
    }

    internal static string Scrub(string text, IReadOnlyList<string>? forbiddenTerms)
    {
        var terms = (forbiddenTerms ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .SelectMany(t => new[] { t.Trim() }.Concat(t.Split([' ', '　'], StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length >= 2)))
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(t => t.Length);
        foreach (var term in terms)
            text = text.Replace(term, Mask, StringComparison.Ordinal);
        return text;
    }
}

public sealed class LlamaServerSocialPostGenerator : ISocialPostGenerator
{
    private const string SystemPrompt =
        "あなたは占い師のSNS投稿文を書く日本語のアシスタントです。渡された鑑定メモの要点から、140字程度の親しみやすい投稿文を1つだけ書いてください。" +
        "人名・生年月日など個人を特定できることは書かないこと。断定的な予言や不安をあおる表現は避けること。ハッシュタグと前置きは書かず、投稿文の本文のみを出力すること。";

    private readonly LlamaServerHost _host;
    private readonly OfflineSocialPostComposer _offline;

    public LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer offlineComposer)
    {
        _host = host;
        _offline = offlineComposer;
    }

    public async Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken ct = default)
    {
        if (!_host.IsAvailable()) return _offline.Compose(request);
        var topic = OfflineSocialPostComposer.Scrub(request.TopicSummary, request.ForbiddenTerms);
        var reply = await _host.CompleteAsync(SystemPrompt, topic, 400, 0.7, ct).ConfigureAwait(false);
        if (reply is null) return _offline.Compose(request);
        var text = OfflineSocialPostComposer.Scrub(reply, request.ForbiddenTerms);
        return new SocialPostDraft(OfflineSocialPostComposer.WithHashtags(text, request), "軽量AI（このPC内）で下書きを作成しました");
    }
}

/// <summary>Drafts one SNS post for the current chart (the shell's social post command).</summary>
public sealed class GenerateSocialPostUseCase
{
    private readonly ISocialPostGenerator _generator;

    public GenerateSocialPostUseCase(ISocialPostGenerator generator) => _generator = generator;

    public Task<SocialPostDraft> ExecuteAsync(
        string topicSummary, IReadOnlyList<string> hashtagSeeds, IReadOnlyList<string>? forbiddenTerms, CancellationToken ct = default) =>
        _generator.GenerateAsync(new SocialPostRequest(topicSummary, hashtagSeeds, forbiddenTerms), ct);
}
