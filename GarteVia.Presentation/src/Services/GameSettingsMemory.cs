/*
 * Records, in the saved settings, the option last applied to each tweak, keyed by the tweak id's
 * value, and removes it again. Each method loads the settings, builds a new dictionary and saves a
 * copy of the record.
 */
using GarteVia.Core.Engine;
using GarteVia.Core.Localization;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Services;

/// <summary>
/// Remembers which option was last applied to each tweak, in the saved settings, and forgets
/// it again when asked.
/// </summary>
public static class GameSettingsMemory
{
    public static void Remember(SettingsStore settings, TweakId id, string option,
        EngineRunResult? result)
    {
        // A null result gives a null status, which fits neither case, so nothing is saved.
        if (settings is null || result?.Status
            is not (EngineRunStatus.Completed or EngineRunStatus.NothingToDo))
            return;

        AppSettings saved = settings.Load();
        // An earlier option stored for the same id is overwritten.
        settings.Save(saved with
        {
            GameSettingsSaved = new Dictionary<string, string>(saved.GameSettingsSaved)
            {
                [id.Value] = option,
            },
        });
    }

    public static void Forget(SettingsStore settings, TweakId id, EngineRunResult? result)
    {
        // CompletedWithIssues also forgets, unlike Remember.
        if (settings is null || result?.Status
            is not (EngineRunStatus.Completed or EngineRunStatus.NothingToDo
                    or EngineRunStatus.CompletedWithIssues))
            return;

        AppSettings saved = settings.Load();
        // Skipping the save when the id isn't stored means forgetting an unknown tweak writes
        // nothing.
        if (saved.GameSettingsSaved.ContainsKey(id.Value))
            settings.Save(saved with
            {
                GameSettingsSaved = saved.GameSettingsSaved
                    .Where(p => p.Key != id.Value)
                    .ToDictionary(p => p.Key, p => p.Value),
            });
    }
}
