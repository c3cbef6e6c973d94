using GarteVia.Core.Machine;
using GarteVia.Platform.Engine;
using GarteVia.Platform.Hardware;

namespace GarteVia.Platform.Network;

/// <summary>
/// The PC-wide TCP settings: read from WMI's TCP and offload classes (what Get-NetTCPSetting and
/// Get-NetOffloadGlobalSetting show), written with netsh, whose keywords are the level names.
/// </summary>
public sealed class TcpSettings : ITcpSettingsReader, ITcpSettingsWriter
{
    private const string Scope = @"root\StandardCimv2";

    public string ReadAutoTuningLevel()
    {
        // The Internet template is the one connections to the internet use; its level is numbered
        // in the order of TcpAutoTuning.Levels.
        var internet = WindowsSystemFactsSource.Wmi("SELECT SettingName, AutoTuningLevelLocal FROM MSFT_NetTCPSetting", Scope)
            .FirstOrDefault(s => WindowsSystemFactsSource.Get(s, "SettingName") as string == "Internet");
        return WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(internet, "AutoTuningLevelLocal")) is { } level && level < (ulong)TcpAutoTuning.Levels.Count
            ? TcpAutoTuning.Levels[(int)level]
            : throw new InvalidOperationException("Windows didn't report the TCP receive window auto-tuning level.");
    }

    public bool? ReadReceiveSideScaling()
    {
        var global = WindowsSystemFactsSource.Wmi("SELECT ReceiveSideScaling FROM MSFT_NetOffloadGlobalSetting", Scope).FirstOrDefault();
        return WindowsSystemFactsSource.ToULong(WindowsSystemFactsSource.Get(global, "ReceiveSideScaling")) switch
        {
            0 => false,
            1 => true,
            _ => null,
        };
    }

    public void SetAutoTuningLevel(string level)
    {
        // Only a known level reaches netsh.
        if (!TcpAutoTuning.IsLevel(level)) throw new ArgumentException($"'{level}' isn't an auto-tuning level.", nameof(level));
        Netsh("autotuninglevel=" + level);
    }

    public void SetReceiveSideScaling(bool enabled) => Netsh("rss=" + (enabled ? "enabled" : "disabled"));

    private static void Netsh(string setting)
    {
        var result = SystemCommand.Run("netsh.exe", ["interface", "tcp", "set", "global", setting], TimeSpan.FromSeconds(30));
        if (!result.Succeeded) throw new InvalidOperationException($"netsh couldn't set {setting}: {result.Output}");
    }
}
