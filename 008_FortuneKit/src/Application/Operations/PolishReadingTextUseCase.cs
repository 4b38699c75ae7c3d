/*
 * Polishes a reading text for the editor through the registered polisher (the local model, or the
 * offline tidy-up when no model can run). The result's Mode is the status line the shell shows.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

public sealed class PolishReadingTextUseCase
{
    private readonly ILocalTextPolisher _polisher;

    public PolishReadingTextUseCase(ILocalTextPolisher polisher) => _polisher = polisher;

    public Task<LocalPolishResult> ExecuteAsync(string text, CancellationToken ct = default) =>
        _polisher.PolishAsync(text, ct);
}
