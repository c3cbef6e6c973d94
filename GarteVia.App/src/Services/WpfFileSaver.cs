/*
 * Shows a save dialog over the main window, writes the given text to the chosen path and returns
 * that path, or null when the user cancels.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class WpfFileSaver : IFileSaver
{
    public Task<string?> SaveTextAsync(string suggestedName, string filter, string content)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            Filter = filter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true)
            return Task.FromResult<string?>(null);
        // The write runs synchronously on the calling thread. Any I/O exception it raises reaches
        // the caller instead of turning into null.
        File.WriteAllText(dialog.FileName, content);
        return Task.FromResult<string?>(dialog.FileName);
    }
}
