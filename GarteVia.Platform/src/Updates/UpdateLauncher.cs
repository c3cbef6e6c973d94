using System.ComponentModel;
using System.Diagnostics;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Updates;

namespace GarteVia.Platform.Updates;

/// <summary>
/// Starts the new version and waits until it says it is up, through a session-local event named
/// after the token it was given; the new version sets it with <see cref="SignalStarted"/>.
/// </summary>
public sealed class UpdateLauncher : IUpdateLauncher
{
    public async Task<UpdateStartResult> StartAndWaitAsync(WinPath exe, IReadOnlyList<string> args, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var flag = args.ToList().IndexOf(UpdateInstaller.AfterUpdateFlag);
        if (flag < 0 || flag + 1 >= args.Count) return new UpdateStartResult(false, "no start token to wait for");

        // The event exists before the new version starts, so its signal can't come too early.
        using var started = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(args[flag + 1]));
        var info = new ProcessStartInfo(exe.Value) { UseShellExecute = false, WorkingDirectory = exe.Parent?.Value ?? string.Empty };
        foreach (var argument in args) info.ArgumentList.Add(argument);

        Process? child;
        try { child = Process.Start(info); }
        catch (Win32Exception e) { return new UpdateStartResult(false, e.Message); }
        if (child is null) return new UpdateStartResult(false, "it didn't start");

        using (child)
        {
            var signalled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var wait = ThreadPool.RegisterWaitForSingleObject(started, (_, _) => signalled.TrySetResult(), null, Timeout.Infinite, true);
            try
            {
                var clock = Stopwatch.StartNew();
                var exited = child.WaitForExitAsync(cancellationToken);
                await Task.WhenAny(signalled.Task, exited, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
                if (signalled.Task.IsCompleted) return new UpdateStartResult(true, $"it said so after {clock.Elapsed.TotalSeconds:0.0} s");
                if (child.HasExited) return new UpdateStartResult(false, $"it ended with exit code {child.ExitCode}");

                // A copy that neither started nor ended in time (or was given up on) is stopped,
                // so the one put back isn't running beside it.
                child.Kill();
                cancellationToken.ThrowIfCancellationRequested();
                return new UpdateStartResult(false, $"it didn't say it had started within {timeout.TotalSeconds:0} s");
            }
            finally
            {
                wait.Unregister(null);
            }
        }
    }

    /// <summary>Tells the version that started this one that it is up. Nothing happens when no one is waiting.</summary>
    public static void SignalStarted(string token)
    {
        if (EventWaitHandle.TryOpenExisting(EventName(token), out var started))
        {
            using (started) started.Set();
        }
    }

    private static string EventName(string token) => @"Local\GarteVia.Update.Started." + token;
}
