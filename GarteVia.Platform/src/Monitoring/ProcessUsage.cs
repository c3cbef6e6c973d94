using System.Diagnostics;
using System.Runtime.InteropServices;
using GarteVia.Core.Monitoring;
using GarteVia.Platform.Processes;

namespace GarteVia.Platform.Monitoring;

/// <summary>
/// Every running process's processor time, memory and bytes transferred so far, read with the
/// least access Windows asks for, so elevated and protected processes are counted too.
/// </summary>
public sealed partial class ProcessUsage : IProcessUsage
{
    private struct IoCounters
    {
        public ulong ReadOperations, WriteOperations, OtherOperations, ReadTransfer, WriteTransfer, OtherTransfer;
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetProcessIoCounters(nint process, out IoCounters counters);

    public IReadOnlyList<ProcessReading> Read()
    {
        var readings = new List<ProcessReading>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // The name and working set come with the process list itself, so every process is
                // listed; times, transfers and the file need a handle, and a process that refuses
                // one reads as zero.
                var cpu = TimeSpan.Zero;
                ulong io = 0;
                string? path = null;
                var handle = ProcessImage.OpenProcess(ProcessImage.QueryLimitedInformation, false, process.Id);
                if (handle != 0)
                {
                    try
                    {
                        if (GetProcessTimes(handle, out _, out _, out var kernel, out var user)) cpu = TimeSpan.FromTicks(kernel + user);
                        if (GetProcessIoCounters(handle, out var counters)) io = counters.ReadTransfer + counters.WriteTransfer;
                        path = ProcessImage.PathOf(handle);
                    }
                    finally
                    {
                        ProcessImage.CloseHandle(handle);
                    }
                }
                readings.Add(new ProcessReading(process.Id, process.ProcessName, cpu, (ulong)Math.Max(0, process.WorkingSet64), io,
                    path, ProcessImage.Description(path)));
            }
        }
        return readings;
    }
}
