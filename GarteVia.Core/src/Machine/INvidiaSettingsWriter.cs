using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Machine;

/// <summary>
/// Every change here is to NVIDIA driver profiles, so BackUpProfiles must run before the first
/// SetDword.
/// </summary>
public interface INvidiaSettingsWriter
{
    /// <summary>Returns the profile it created, if any.</summary>
    string SetDword(DrsTarget target, uint settingId, uint value, string createProfileName);
    /// <summary>
    /// Removes the user's value so the driver falls back to its own default.
    /// </summary>
    void DeleteSetting(DrsTarget target, uint settingId);
    /// <summary>
    /// Only profiles this app created should be passed here. False means it was not deleted.
    /// </summary>
    bool DeleteCreatedProfile(string profileName, string program);
    /// <summary>Before the first write, so a reset can put back what was there.</summary>
    string BackUpProfiles();
}
