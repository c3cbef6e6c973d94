/*
 * Opens Windows file dialogs owned by the main window. One returns the chosen program's path. The
 * other reads the chosen file into memory, subject to a size limit. Both return null when the user
 * cancels.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using GarteVia.Core.Localization;
using GarteVia.Presentation.Services;

namespace GarteVia.App.Services;

public sealed class WpfFilePicker : IFilePicker
{
    public Task<string?> PickProgramAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("Choose the game's .exe file"),
            Filter = Loc.T("Programs (*.exe)") + "|*.exe",
            CheckFileExists = true,
            DereferenceLinks = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        // The result is computed synchronously while the modal dialog blocks; the Task only wraps
        // it.
        return Task.FromResult<string?>(dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true ? dialog.FileName : null);
    }

    public async Task<PickedFile?> PickFileAsync(string title, string filter, long maxBytes)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter,
            CheckFileExists = true,
            DereferenceLinks = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) != true)
            return null;

        string name = Path.GetFileName(dialog.FileName);
        try
        {
            var info = new FileInfo(dialog.FileName);
            // The size is checked before reading, so an oversized file is never loaded. The result
            // then has null bytes and the too-large flag set.
            if (info.Length > maxBytes)
                return new PickedFile(name, null, true);
            byte[] bytes = await File.ReadAllBytesAsync(dialog.FileName);
            // The size is checked again after reading because the file can change between the two
            // steps. With maxBytes 1000, a file that is 900 bytes at the check but 1200 when read
            // is still reported as too large.
            return bytes.Length > maxBytes ? new PickedFile(name, null, true) : new PickedFile(name, bytes, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or access failure gives an empty byte array, not null, with the too-large
            // flag false. A zero-length file gives the same result.
            return new PickedFile(name, Array.Empty<byte>(), false);
        }
    }
}
