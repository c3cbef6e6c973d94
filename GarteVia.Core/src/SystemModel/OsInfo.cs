/*
 * Immutable Windows build snapshot that composes a readable product name from the build number,
 * edition, display version and server flag.
 */
using System.Runtime.InteropServices;

namespace GarteVia.Core.SystemModel
{
    /// <summary>
    /// Immutable snapshot of the Windows build identity.
    /// </summary>
    public sealed record OsInfo(
        int Build,
        int Ubr,
        string DisplayVersion,
        string EditionId,
        bool IsWin11,
        bool IsServer,
        bool IsSMode)
    {
        /// <summary>
        /// Server names come from build thresholds checked highest first, so build 20348 gives
        /// "Windows Server 2022". Unknown editions are appended raw on clients but dropped on
        /// servers, and the display version is added only for non-null, non-server values. For
        /// example, client Win11, "Professional", build 22631.100 gives "Windows 11 Pro … (build
        /// 22631.100)".
        /// </summary>
        public string FriendlyName => (IsServer ? (Build >= 26100 ? "Windows Server 2025" :
                Build >= 20348 ? "Windows Server 2022" :
                Build >= 17763 ? "Windows Server 2019" : "Windows Server")
            : IsWin11 ? "Windows 11" : "Windows 10")
            + (EditionId switch
            {
                "Core" or "CoreSingleLanguage" => " Home",
                "Professional" => " Pro",
                "Enterprise" => " Enterprise",
                "Education" => " Education",
                "ProfessionalWorkstation" => " Pro for Workstations",
                "" or null => "",
                _ => IsServer ? "" : $" {EditionId}"
            })
            + (DisplayVersion is { } && !IsServer ? $" {DisplayVersion}" : "")
            + $" (build {Build}.{Ubr})";
    }
}
