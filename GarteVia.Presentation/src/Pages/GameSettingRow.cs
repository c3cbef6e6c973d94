using CommunityToolkit.Mvvm.ComponentModel;
using GarteVia.Core.Games;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Pages;

/// <summary>One choice in a dropdown. Value == null means "leave it alone".</summary>
public sealed record GameValueChoice(string Label, string? Value)
{
    public override string ToString() => Label;
}

/// <summary>
/// One underlying setting on the Game Settings page: a dropdown plus a read-out of
/// what the selected game's config currently says.
/// </summary>
public sealed partial class GameSettingRow : ObservableObject
{
    private readonly Action _changed;

    public GameSettingRow(GameSetting setting, Action changed)
    {
        Setting = setting;
        // Assigned before Selected is set below, because that assignment already runs
        // OnSelectedChanged and calls this callback.
        _changed = changed;

        // The null-valued "Keep current" choice must stay at index 0, which the constructor
        // selects.
        var choices = new List<GameValueChoice>
        {
            new(Loc.T("Keep current"), null),
        };
        choices.AddRange(setting.Options.Select(o => new GameValueChoice(o.Display, o.Value)));
        Choices = choices.AsReadOnly();
        // Starts on "Keep current", so a new row changes nothing; the setter fires the change
        // callback once here, during construction.
        Selected = Choices[0];
    }

    public GameSetting Setting { get; }
    public string Label => Loc.T(Setting.Label);
    public string? Note => Setting.Note == null ? null : Loc.T(Setting.Note);

    public IReadOnlyList<GameValueChoice> Choices { get; }

    [ObservableProperty]
    private GameValueChoice selected = null!;

    partial void OnSelectedChanged(GameValueChoice value) => _changed();

    /// <summary>null means the file doesn't have this setting, so we can't say.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAvailable), nameof(CurrentText))]
    public partial string? Current { get; private set; }

    public bool IsAvailable => Current != null;

    public string CurrentText => Current == null
        ? Loc.T("Not in this game's settings file")
        : Loc.T($"Now: {Current}");

    /// <summary>Raw value read from the file; shown as its friendly name.</summary>
    public void ShowCurrent(string? raw)
    {
        // A raw value with no matching option is shown as written, minus surrounding spaces and
        // double quotes; for example, ' "high" ' reads as high.
        Current = raw == null
            ? null
            : GameFileSettings.OptionFor(Setting, raw) is { } o ? o.Display : raw.Trim().Trim('"');
    }
}
