/*
 * Small window state remembered between runs, in a JSON file at the path the product gives: the
 * folder the last PDF went to, whether to ask for the folder on each export, and the chosen report
 * design theme. A missing or unreadable file gives the empty state.
 */
namespace FortuneKit.Application.Operations;

public sealed record AppState(string? LastPdfFolder = null, bool AskPdfLocationEachTime = false, string? DesignThemeId = null);

public interface IAppStateStore
{
    AppState Load();
    void Save(AppState state);
    void SetLastPdfFolder(string folder);
}

public sealed class JsonAppStateStore(string path) : IAppStateStore
{
    public AppState Load() => JsonFile.Read<AppState>(path) ?? new AppState();

    public void Save(AppState state) => JsonFile.Write(path, state);

    public void SetLastPdfFolder(string folder) => Save(Load() with { LastPdfFolder = folder });
}
