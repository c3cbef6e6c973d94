using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Diagnostics.Runtime;
using GarteVia.Core.Abstractions;

namespace GarteVia.Platform.Diagnostics;

/// <summary>
/// Reads .NET stack traces from a snapshot of this very process, through
/// ClrMD. Returns a description rather than throwing, since a failed report
/// shouldn't take the application down along with it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ClrStackCapture : IStackCapture
{
    private const int MaxFrames = 60;

    public string Capture(int managedThreadId)
    {
        try
        {
            // A snapshot is taken instead of attaching live, so the process being read isn't
            // suspended while its own stack is walked.
            using var target = DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            if (target.ClrVersions.Length == 0)
                return "  (stack not available: .NET wasn't found in the snapshot)";

            // Only the first runtime in the snapshot is read; a thread living in another loaded
            // runtime would report as not found.
            using var runtime = CreateRuntime(target.ClrVersions[0]);
            var thread = runtime.Threads.FirstOrDefault(t => t.ManagedThreadId == managedThreadId);
            if (thread is null) return $"  (stack not available: thread {managedThreadId} wasn't found)";

            var text = new StringBuilder();
            var count = 0;
            foreach (var frame in thread.EnumerateStackTrace(false))
            {
                // The frame past MaxFrames is not printed; an ellipsis marks the cut, so at most
                // 60 lines plus the marker come out.
                if (++count > MaxFrames) { text.AppendLine("  …"); break; }
                // Falls back from method signature to frame name to ToString so runtime-internal
                // frames still leave a line.
                var line = frame.Method?.Signature ?? frame.FrameName ?? frame.ToString();
                if (!string.IsNullOrWhiteSpace(line)) text.Append("  at ").AppendLine(line);
            }
            // Empty text means no frame yielded a printable line, not that the thread was missing,
            // which is handled above.
            return text.Length == 0
                ? "  (the UI thread was in Windows code with no .NET frames: usually waiting on a driver or a system call)"
                : text.ToString().TrimEnd();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return $"  (stack not available: {ex.GetType().Name}: {ex.Message})";
        }
    }

    // When the default lookup can't load the DAC, look for mscordaccore.dll in
    // the native search directories, then the app's own directory, then the
    // directory of the running runtime, and rethrow if none has it.
    private static ClrRuntime CreateRuntime(ClrInfo clr)
    {
        try
        {
            return clr.CreateRuntime();
        }
        catch (Exception ex) when (ex is FileNotFoundException
                                       or InvalidOperationException
                                       or ClrDiagnosticsException
                                       or DirectoryNotFoundException)
        {
            // The runtime's native search path can hold several directories, split on the platform
            // separator; empty entries are dropped.
            var searched = new[] { AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string ?? string.Empty }
                .SelectMany(s => s.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                .Append(AppContext.BaseDirectory)
                .Append(RuntimeEnvironment.GetRuntimeDirectory())
                .Where(dir => dir.Length > 0);
            foreach (var dir in searched)
            {
                var candidate = Path.Combine(dir, "mscordaccore.dll");
                if (File.Exists(candidate)) return clr.CreateRuntime(candidate);
            }
            // Rethrows the original lookup error so the caller reports why the default load
            // failed, not a search miss.
            throw;
        }
    }
}
