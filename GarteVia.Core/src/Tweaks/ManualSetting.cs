using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Tweaks;

/// <summary>
/// A setting that Windows won't let apps change. Instead the page says what's blocking and, where
/// Windows keeps a control, takes you to it (<see cref="Link"/>). A manual row is shown as "Done"
/// once its Windows setting (<see cref="DoneKey"/>, <see cref="DoneValueName"/> equal to
/// <see cref="DoneValue"/>) has been changed by hand.
/// </summary>
/// <param name="Key">Stable id for this setting.</param>
/// <param name="Name">The setting's name in Windows' own words (what you'll see in its Settings app).</param>
/// <param name="Text">One plain sentence on why there's no toggle here.</param>
/// <param name="DoneText">
/// Shown instead of <paramref name="Text"/> once the setting's changed by hand
/// (<see cref="IsDone"/> is true).
/// </param>
/// <param name="LinkLabel">Button text for the Settings link, or null if there's nothing to link to.</param>
/// <param name="Link">A Windows settings URI (<c>ms-settings:...</c>), or null.</param>
/// <param name="DoneKey">Where the Windows setting the user changes by hand lives.</param>
/// <param name="DoneValueName">Value name within <paramref name="DoneKey"/> to read.</param>
/// <param name="DoneValue">Value that means the user's changed it by hand; equality through <see cref="IsDone"/>.</param>
/// <param name="UndoByHand">Standalone sentence on undoing by hand, or null.</param>
public sealed record ManualSetting(
    string Key,
    string Name,
    string Text,
    string DoneText,
    string? LinkLabel,
    string? Link,
    RegistryPath DoneKey,
    string DoneValueName,
    RegistryValue DoneValue,
    string? UndoByHand)
{
    /// <summary>True when the user's changed the Windows setting by hand (the "Done" state).</summary>
    public bool IsDone(IMachineReader machine)
    {
        // The check goes first so a null reader fails here by name, before the registry is
        // touched.
        ArgumentNullException.ThrowIfNull(machine);
        // Equals is the static object.Equals, so a null value from Read never throws and only
        // counts as done if DoneValue were null; it compares as records do, so the kind matters as
        // well as the number, and a DWord(0) never matches a QWord(0) or a string "0". A missing
        // value reads as not done.
        return Equals(machine.Registry.Read(DoneKey, DoneValueName).Value, DoneValue);
    }

    /// <summary>The Widgets button on the taskbar.</summary>
    public static ManualSetting WidgetsButton { get; } = new(
        Key: "widgets-button",
        Name: "Widgets button",
        Text: "Windows doesn't let apps change this. Turn it off in Taskbar settings.",
        DoneText: "The Widgets button is off. Taskbar settings can turn it back on.",
        LinkLabel: "Open Taskbar settings",
        Link: "ms-settings:taskbar",
        DoneKey: RegistryPath.Parse(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", RegistryViewKind.Native64),
        DoneValueName: "TaskbarDa",
        DoneValue: new RegistryValue.DWord(0),
        UndoByHand: "Windows doesn't let apps remove this setting any more. To turn Widgets back on "
                   + "yourself: Group Policy Editor › Computer Configuration › Administrative Templates › "
                   + "Windows Components › Widgets › Allow widgets › Not configured (Windows Pro). "
                   + "On Windows Home, contact support.");

    /// <summary>
    /// News and interests on the taskbar. There's no Settings page for it, so the row has no link;
    /// it's turned off from the taskbar's own menu.
    /// </summary>
    public static ManualSetting NewsAndInterests { get; } = new(
        Key: "news-and-interests",
        Name: "News and interests",
        Text: "Windows doesn't let apps change this. Turn it off from the taskbar: right-click it, then "
              + "News and interests, then Turn off.",
        DoneText: "News and interests is off. The taskbar's menu can turn it back on.",
        LinkLabel: null,
        Link: null,
        DoneKey: RegistryPath.Parse(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Feeds", RegistryViewKind.Native64),
        DoneValueName: "ShellFeedsTaskbarViewMode",
        DoneValue: new RegistryValue.DWord(2),
        UndoByHand: "Windows doesn't let apps remove this setting any more. To turn News and interests "
                    + "back on yourself: Group Policy Editor › Computer Configuration › Administrative "
                    + "Templates › Windows Components › News and interests › Enable news and interests "
                    + "on the taskbar › Not configured (Windows Pro). On Windows Home, contact support.");

    /// <summary>
    /// The settings URIs these rows may link to; every <see cref="Link"/> above is in this set.
    /// </summary>
    public static IReadOnlySet<string> Links { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "ms-settings:taskbar",
    };
}
