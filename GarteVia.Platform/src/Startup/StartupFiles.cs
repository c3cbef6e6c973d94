using System.Runtime.InteropServices;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Apps;
using GarteVia.Core.Startup;
using GarteVia.Platform.Resources;

namespace GarteVia.Platform.Startup;

/// <summary>
/// The startup folders' contents, and who signed what a startup entry runs; a shortcut is followed
/// to its target through the shell's own link object.
/// </summary>
public sealed unsafe partial class StartupFiles : IStartupFiles
{
    private static readonly Guid ShellLink = new("00021401-0000-0000-c000-000000000046");
    private static readonly Guid ShellLinkW = new("000214f9-0000-0000-c000-000000000046");
    private static readonly Guid PersistFile = new("0000010b-0000-0000-c000-000000000046");
    private const uint InprocServer = 1;

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    public IReadOnlyList<string> ListStartupFolder(WinPath folder)
    {
        if (!Directory.Exists(folder.Value)) return [];
        // desktop.ini only tells Explorer how to show the folder; it never starts.
        return [.. Directory.EnumerateFiles(folder.Value).Select(Path.GetFileName).OfType<string>()
            .Where(n => !n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))];
    }

    public string? Publisher(string commandOrShortcut)
    {
        var file = ProgramPaths.FromCommandLine(commandOrShortcut);
        if (file is not null && file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) file = Target(file);
        return file is not null && File.Exists(file) ? SignatureVerifier.Signer(file) : null;
    }

    /// <summary>The file a shortcut points at, through IShellLinkW and IPersistFile.</summary>
    private static string? Target(string shortcut)
    {
        if (CoCreateInstance(ShellLink, 0, InprocServer, ShellLinkW, out var link) != 0) return null;
        nint persist = 0;
        try
        {
            // IUnknown::QueryInterface is method 0; IPersistFile::Load is 5; IShellLinkW::GetPath is 3.
            var query = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)link)[0];
            var guid = PersistFile;
            if (query(link, &guid, &persist) != 0) return null;
            var load = (delegate* unmanaged[Stdcall]<nint, char*, uint, int>)(*(void***)persist)[5];
            fixed (char* name = shortcut)
                if (load(persist, name, 0) != 0) return null;
            var getPath = (delegate* unmanaged[Stdcall]<nint, char*, int, nint, uint, int>)(*(void***)link)[3];
            var target = stackalloc char[260];
            return getPath(link, target, 260, 0, 0) == 0 ? new string(target) : null;
        }
        finally
        {
            if (persist != 0) Marshal.Release(persist);
            Marshal.Release(link);
        }
    }
}
