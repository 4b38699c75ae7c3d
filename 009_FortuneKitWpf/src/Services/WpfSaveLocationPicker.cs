/*
 * The folder picker the shell view models ask through for where files are saved; null when the
 * user cancels.
 */
using System.IO;
using FortuneKit.Presentation.Services;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
