/*
 * Holds the startup check delay and the rule that turns a fetched manifest into at most one offer.
 */
namespace GarteVia.Core.Updates;

/// <summary>
/// 更新結果を「今どう見せるか」の分類。WinForms を知らないのはテストを速くするため。
/// </summary>
public static class UpdatePolicy
{
    /// <summary>install.ps1 やログイン起動と競合しないよう、起動直後は見送る。</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// マニフェストから利用者へ出す 1 件を決める。番号と最低版の判定はここで行う。
    /// pre-release を動かしている利用者には、番号が同じ正式リリースは提示しない。
    /// </summary>
    public static UpdateOffer? OfferFor(UpdateManifest manifest, AppVersion running)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var latest = manifest.AppVersion;
        // For example, running 2.1.0-pre.4 with latest 2.1.0 gives no offer, even if AppVersion
        // ranks 2.1.0 higher.
        if (running.IsPreRelease
            && !latest.IsPreRelease
            && latest.Major == running.Major
            && latest.Minor == running.Minor
            && latest.Patch == running.Patch)
            return null;
        if (!(latest > running)) return null;
        // This is reached only when latest is newer. Unsupported is true when running is below the
        // parsed MinimumSupported.
        return new UpdateOffer(manifest, Unsupported: running < AppVersion.Parse(manifest.MinimumSupported));
    }
}
