using System.Runtime.InteropServices;
using System.Text;
using GarteVia.Core.Cli;
using GarteVia.Platform.Resources;

namespace GarteVia.Platform.Cli;

/// <summary>
/// The console a command-line run writes to. The app is a windowed program, so it borrows the
/// console it was started from, or opens one of its own, or writes to the file named by
/// <c>--out</c>.
/// </summary>
public sealed partial class CliConsole : ICliHost, IDisposable
{
    private const uint AttachParentProcess = unchecked((uint)-1);
    private const int StdOutputHandle = -11;
    private const uint FileTypeDisk = 1, FileTypePipe = 3;

    private readonly CliMode _mode;
    private readonly bool _noPause;
    private readonly TextWriter _console;
    private readonly StreamWriter? _file;

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AttachConsole(uint processId);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AllocConsole();

    [LibraryImport("kernel32.dll")]
    private static partial nint GetStdHandle(int which);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetFileType(nint file);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FreeConsole();

    private CliConsole(CliMode mode, string? outPath, bool noPause)
    {
        _mode = mode;
        _noPause = noPause;
        // A console gained after start-up isn't behind the streams .NET opened, so they are opened
        // again now that it is there.
        _console = mode == CliMode.Silent
            ? TextWriter.Null
            : new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        if (outPath is not null)
            _file = new StreamWriter(Path.GetFullPath(outPath), false, new UTF8Encoding(false));
        // With no console at all, errors go to the --out file with the rest.
        Error = mode == CliMode.Silent
            ? _file ?? TextWriter.Null
            : new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true };
        Out = _file ?? _console;
    }

    public TextWriter Out { get; }

    public TextWriter Error { get; }

    public bool IsInteractive => _mode is CliMode.Attached or CliMode.Owned && !Console.IsInputRedirected;

    /// <summary>
    /// Output piped elsewhere is left where it goes; otherwise the caller's console is borrowed,
    /// and only a run with nowhere to write and no <c>--out</c> opens a console window of its own.
    /// </summary>
    public static CliConsole Acquire(string? outPath, bool noPause)
    {
        // A windowed program has no output handle at all unless it was sent to a file or a pipe.
        var output = GetStdHandle(StdOutputHandle);
        var mode = output is not (0 or -1) && GetFileType(output) is FileTypeDisk or FileTypePipe ? CliMode.Redirected
            : AttachConsole(AttachParentProcess) ? CliMode.Attached
            : outPath is not null ? CliMode.Silent
            : AllocConsole() ? CliMode.Owned
            : CliMode.Silent;
        return new CliConsole(mode, outPath, noPause);
    }

    public string? Prompt(string question, TimeSpan? timeout = null)
    {
        if (!IsInteractive) return null;
        _console.Write(question);
        var answer = Task.Run(Console.ReadLine);
        // A read that runs out of time is left behind; the answer it might still get is ignored.
        return timeout is { } limit && !answer.Wait(limit) ? null : answer.Result;
    }

    public string WriteUserFile(string directory, string fileName, string content)
    {
        var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DownloadFolder.Find() };
        var root = roots.FirstOrDefault(r => !string.IsNullOrEmpty(r) && Directory.Exists(r))
            ?? throw new DirectoryNotFoundException("Neither the Desktop nor the Downloads folder could be found.");
        var folder = Directory.CreateDirectory(Path.Combine(root, directory)).FullName;
        var path = Path.Combine(folder, fileName);
        // CreateNew: a file already there is an error, never overwritten.
        using var file = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write), new UTF8Encoding(false));
        file.Write(content);
        return path;
    }

    public void Dispose()
    {
        _file?.Dispose();
        // A window opened just for this run would close with the output unread.
        if (_mode == CliMode.Owned && !_noPause)
        {
            _console.Write("Press Enter to close this window.");
            Console.ReadLine();
        }
        if (_mode is CliMode.Attached or CliMode.Owned) FreeConsole();
    }
}
