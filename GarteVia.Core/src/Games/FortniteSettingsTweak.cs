using GarteVia.Core.Abstractions;
using GarteVia.Core.Changes;
using GarteVia.Core.Engine;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;
using GarteVia.Core.Tweaks.Catalog;

namespace GarteVia.Core.Games;

/// <summary>
/// Fortnite's own graphics settings (frame cap, V-Sync, window mode, rendering mode, quality) in the
/// game's own config file. This tweak never creates the game's file: it only writes a
/// GameUserSettings.ini the game has already made, and never while Fortnite is running.
/// Declares the file's keys as its targets.
/// </summary>
public sealed class FortniteSettingsTweak : DeclarativeTweak
{
    static readonly TweakChoice ChoiceDefinition = new(
        "Fortnite settings",
        [],
        true,
        o => FortniteChoices.FromOption(o) is { } c && Fortnite.Validate(c));

    public override TweakChoice Choice => ChoiceDefinition;

    public override IReadOnlyList<TargetPattern> DeclaredTargets =>
        [new TargetPattern(@"ini.key:**\FORTNITEGAME\SAVED\CONFIG\WINDOWSCLIENT\GAMEUSERSETTINGS.INI|**".ToUpperInvariant())];

    protected override IReadOnlyList<ChangeSpec> Describe(TweakContext context)
    {
        var choices = FortniteChoices.FromOption(context.Option);
        if (choices is null || !Fortnite.Validate(choices))
        {
            return [];
        }

        // the interactive user's own file; none when the session runs as another user
        var file = Fortnite.SettingsFile(context.System.Session.UserMismatch
            ? null : context.Machine.GameFiles.InteractiveUser);
        if (file is not { } settingsFile || context.Machine.GameFiles.ReadAllBytes(settingsFile) is not { } bytes
            || context.Machine.GameFiles.AnyProcessRunning(Fortnite.ProcessNames))
        {
            return [];
        }

        return Fortnite.Changes(settingsFile, choices, IniDocument.Parse(bytes));
    }
}
