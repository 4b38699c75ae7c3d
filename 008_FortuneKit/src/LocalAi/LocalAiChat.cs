/*
 * The assistant chat: one question with the product's system prompt goes to the local model; when
 * no local AI can run, or it gives no answer, the product's fixed reply is returned instead.
 */
namespace FortuneKit.LocalAi;

public interface ILocalAiChat
{
    Task<string> AskAsync(string systemPrompt, string question, CancellationToken ct = default);
}

public sealed class LocalAiChatService : ILocalAiChat
{
    private readonly LlamaServerHost _host;
    private readonly string _unavailableReply;

    public LocalAiChatService(LlamaServerHost host, string unavailableReply)
    {
        _host = host;
        _unavailableReply = unavailableReply;
    }

    public async Task<string> AskAsync(string systemPrompt, string question, CancellationToken ct = default)
    {
        if (!_host.IsAvailable()) return _unavailableReply;
        return await _host.CompleteAsync(systemPrompt, question, 512, 0.3, ct).ConfigureAwait(false) ?? _unavailableReply;
    }
}

/// <summary>Answers one assistant question (the shell's chat command).</summary>
public sealed class AskAiAssistantUseCase
{
    private readonly ILocalAiChat _chat;

    public AskAiAssistantUseCase(ILocalAiChat chat) => _chat = chat;

    public Task<string> ExecuteAsync(string systemPrompt, string question, CancellationToken ct = default) =>
        _chat.AskAsync(systemPrompt, question.Trim(), ct);
}
