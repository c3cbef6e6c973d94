using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Localization;
using GarteVia.Core.Measure;
using GarteVia.Core.Resources;

namespace GarteVia.Platform.Monitoring;

/// <summary>
/// Frame times through Intel's PresentMon: the pinned release (<see cref="PresentMonRelease"/>) is
/// fetched once into the tools folder, checked against its SHA-256 before every run, and run
/// against one program for the time asked, writing a CSV that is read back here.
/// </summary>
public sealed class PresentMonCapture(AppPaths paths, IHttpDownloader http) : IFrameCapture
{
    /// <summary>The ETW session PresentMon runs under, so an earlier one left open can be stopped.</summary>
    private const string Session = "GarteVia";

    private WinPath Tool => paths.Tools.Append(PresentMonRelease.FileName);

    /// <summary>The size is enough to tell here; the hash is checked before each run.</summary>
    public bool IsReady => File.Exists(Tool.Value) && new FileInfo(Tool.Value).Length == PresentMonRelease.Bytes;

    /// <returns>Null once the tool is there and checked; otherwise what to tell the user.</returns>
    public async Task<string> GetReadyAsync(IProgress<long> progress, CancellationToken cancellationToken)
    {
        if (IsReady && Intact()) return null!;
        var part = paths.Tools.Append(PresentMonRelease.FileName + ".part");
        try
        {
            await http.DownloadAsync(PresentMonRelease.Url, PresentMonRelease.IsAllowed, part, PresentMonRelease.Bytes, progress,
                cancellationToken).ConfigureAwait(false);
            if (!Intact(part.Value))
            {
                File.Delete(part.Value);
                return Loc.T("The downloaded PresentMon isn't the checked release, so it was deleted. Nothing was run.");
            }
            File.Move(part.Value, Tool.Value, overwrite: true);
            return null!;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            if (File.Exists(part.Value)) File.Delete(part.Value);
            return Loc.T($"PresentMon couldn't be downloaded ({e.Message}). Try again later.");
        }
    }

    public async Task<FrameCapture> CaptureAsync(string program, TimeSpan duration, CancellationToken cancellationToken,
        CancellationToken stopEarly = default)
    {
        if (!IsReady || !Intact())
            return new FrameCapture([], Loc.T("PresentMon isn't the checked release any more. Download it again."));

        var csv = Path.Combine(Path.GetTempPath(), $"GarteVia-frames-{Guid.NewGuid():N}.csv");
        var seconds = Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds));
        try
        {
            using var presentMon = Start("--process_name", program, "--output_file", csv, "--timed", seconds.ToString(),
                "--terminate_after_timed", "--session_name", Session, "--stop_existing_session", "--no_console_stats");
            try
            {
                // Stopping the session lets PresentMon finish its CSV; only if that can't start is it killed.
                using var early = stopEarly.Register(() =>
                {
                    try { Start("--session_name", Session, "--terminate_existing_session").Dispose(); }
                    catch (Win32Exception) { presentMon.Kill(); }
                });
                await presentMon.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                presentMon.Kill();
                throw;
            }
            if (!File.Exists(csv))
                return new FrameCapture([], Loc.T($"PresentMon didn't record anything (exit code {presentMon.ExitCode}). Is {program} running?"));
            using var reader = new StreamReader(csv);
            return new FrameCapture(FrameTimes.FromPresentMonCsv(reader));
        }
        catch (Win32Exception e)
        {
            return new FrameCapture([], Loc.T($"PresentMon couldn't be started ({e.Message})."));
        }
        finally
        {
            if (File.Exists(csv)) File.Delete(csv);
        }
    }

    private Process Start(params string[] arguments)
    {
        var info = new ProcessStartInfo(Tool.Value) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return Process.Start(info) ?? throw new Win32Exception("PresentMon didn't start.");
    }

    private bool Intact(string? path = null)
    {
        path ??= Tool.Value;
        using var file = File.OpenRead(path);
        return file.Length == PresentMonRelease.Bytes
               && Convert.ToHexStringLower(SHA256.HashData(file)) == PresentMonRelease.Sha256;
    }
}
