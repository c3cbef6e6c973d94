/*
 * Immutable records describing device management and security settings, serialized to JSON with
 * snake_case names. BitLockerInfo also serializes a computed, localized warning alongside its
 * stored fields.
 */
using System.Text.Json.Serialization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.SystemModel;

public sealed record SecurityInfo(
    [property: JsonPropertyName("is_managed")] bool IsManaged,
    [property: JsonPropertyName("managed_by")] string ManagedBy,
    [property: JsonPropertyName("work_or_school_account_added")] bool WorkOrSchoolAccountAdded = false,
    [property: JsonPropertyName("bitlocker")] BitLockerInfo? BitLocker = null,
    [property: JsonPropertyName("vbs_locked")] bool VbsLocked = false,
    [property: JsonPropertyName("credential_guard")] bool CredentialGuard = false,
    [property: JsonPropertyName("user_choice_protection")] bool UserChoiceProtection = false);

public sealed record BitLockerInfo(
    [property: JsonPropertyName("status")] BitLockerStatus Status,
    [property: JsonPropertyName("has_recovery_protector")] bool? HasRecoveryProtector)
{
    [JsonPropertyName("boot_change_blocker")]
    public string? BootChangeBlocker
    {
        get
        {
            // A Status left at the enum's default value produces no warning, whatever the
            // protector state.
            if (Status == default) return null;
            // Only a confirmed true suppresses the message. Both false and null return it, so an
            // unconfirmed protector is treated like a missing one.
            return HasRecoveryProtector == true
                ? null
                : Loc.T("BitLocker has no recovery key on this PC that we can confirm – add one in Control Panel › BitLocker first.");
        }
    }
}
