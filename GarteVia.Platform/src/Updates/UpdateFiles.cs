using System.Diagnostics;
using System.Security.Cryptography;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Updates;

namespace GarteVia.Platform.Updates;

/// <summary>The running exe and the update files beside it, on disk.</summary>
public sealed class UpdateFiles : IUpdateFiles
{
    public WinPath RunningExe => WinPath.Parse(Environment.ProcessPath!);

    public bool Exists(WinPath path) => File.Exists(path.Value);

    public void Move(WinPath from, WinPath to) => File.Move(from.Value, to.Value);

    public void Copy(WinPath from, WinPath to) => File.Copy(from.Value, to.Value);

    public void Delete(WinPath path)
    {
        if (File.Exists(path.Value)) File.Delete(path.Value);
    }

    public long Length(WinPath path) => new FileInfo(path.Value).Length;

    /// <summary>Lower-case hex, the spelling the manifest uses.</summary>
    public string Sha256(WinPath path)
    {
        using var file = File.OpenRead(path.Value);
        return Convert.ToHexStringLower(SHA256.HashData(file));
    }

    public string ProductVersion(WinPath path) => Version(FileVersionInfo.GetVersionInfo(path.Value).ProductVersion);

    public bool CanWriteIn(WinPath folder)
    {
        try
        {
            using (File.Create(Path.Combine(folder.Value, $".write-check-{Guid.NewGuid():N}.tmp"), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public IReadOnlyList<WinPath> FilesIn(WinPath folder) =>
        Directory.Exists(folder.Value) ? [.. Directory.EnumerateFiles(folder.Value).Select(WinPath.Parse)] : [];

    /// <summary>
    /// The product version as the manifest writes it: a fourth part of 0 is dropped ("1.8.0.0"
    /// reads "1.8.0"), and build metadata after a '+' is kept for the check to cut. Null when the
    /// file has none.
    /// </summary>
    internal static string Version(string? stamped)
    {
        if (string.IsNullOrWhiteSpace(stamped)) return null!;
        var plus = stamped.IndexOf('+');
        var (number, metadata) = plus < 0 ? (stamped.Trim(), string.Empty) : (stamped[..plus].Trim(), stamped[plus..]);
        return (number.Split('.') is [_, _, _, "0"] ? number[..number.LastIndexOf('.')] : number) + metadata;
    }

    /// <summary>Deletes a downloaded update that isn't the signed one, and says why.</summary>
    internal static void KeepIfSigned(WinPath file, UpdateManifest manifest)
    {
        var files = new UpdateFiles();
        // The version is checked once the file is about to be used; here only the bytes count.
        if (UpdateFileCheck.Problem(files, file, manifest, checkVersion: false) is not { } problem) return;
        files.Delete(file);
        throw new InvalidDataException(problem);
    }
}
