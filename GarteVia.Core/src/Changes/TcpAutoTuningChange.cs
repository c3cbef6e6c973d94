namespace GarteVia.Core.Changes;

/// <summary>The TCP receive window auto-tuning level.</summary>
/// <param name="Level">
/// The auto-tuning level. See <see cref="Machine.TcpAutoTuning"/> for the levels.
/// </param>
public sealed record TcpAutoTuningChange(string Level) : ChangeSpec
{
    public const string KindName = "tcp.autotuning";

    public override string Kind => KindName;

    /// <summary>
    /// There is one system-wide level, so every change of this kind shares the GLOBAL target.
    /// </summary>
    public override string TargetKey => $"{KindName}:GLOBAL".ToUpperInvariant();
}
