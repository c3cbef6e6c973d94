using System.ComponentModel;
using System.Globalization;
using GarteVia.Core.Machine;
using GarteVia.Platform.Engine;

namespace GarteVia.Platform.Hardware;

/// <summary>ECC memory on NVIDIA cards, through the nvidia-smi the driver puts in System32.</summary>
public sealed class NvidiaEcc : INvidiaEccReader, INvidiaEccWriter
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public IReadOnlyList<NvidiaEccState> List()
    {
        try
        {
            var result = SystemCommand.Run("nvidia-smi.exe",
                ["--query-gpu=index,uuid,name,ecc.mode.current,ecc.mode.pending", "--format=csv,noheader"], Timeout);
            return result.Succeeded ? Parse(result.Output) : [];
        }
        catch (Win32Exception)
        {
            // No NVIDIA driver, so no nvidia-smi.
            return [];
        }
    }

    public void Set(string uuid, bool enabled)
    {
        var result = SystemCommand.Run("nvidia-smi.exe", ["-i", uuid, "-e", enabled ? "1" : "0"], Timeout);
        if (!result.Succeeded) throw new InvalidOperationException($"nvidia-smi didn't change ECC memory: {result.Output}");
    }

    /// <summary>A line per card: index, uuid, name (which may hold commas), the current and the pending mode.</summary>
    internal static IReadOnlyList<NvidiaEccState> Parse(string csv) =>
        [.. csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(',', StringSplitOptions.TrimEntries))
            .Where(f => f.Length >= 5 && int.TryParse(f[0], CultureInfo.InvariantCulture, out _))
            .Select(f => new NvidiaEccState(int.Parse(f[0], CultureInfo.InvariantCulture), f[1], string.Join(", ", f[2..^2]), Mode(f[^2]), Mode(f[^1])))];

    /// <summary>"[N/A]" on a card without ECC memory.</summary>
    private static bool? Mode(string text) => text switch { "Enabled" => true, "Disabled" => false, _ => null };
}
