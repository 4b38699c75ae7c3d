/*
 * The dialogs a shell view model asks through, so that it runs without a window: a yes/no
 * confirmation before an operation that cannot be undone, and a folder picker for where files are
 * saved (null when the user cancels). The desktop app maps them to its WPF dialogs.
 */
namespace FortuneKit.Presentation.Services;

public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}

public interface ISaveLocationPicker
{
    string? PickFolder(string title, string initialFolder);
}
