using System.Windows;
using System.Windows.Media.Animation;
using GarteVia.App.Controls;

namespace GarteVia.App.Services;

/// <summary>
/// Lighter-hardware mode: motion is turned off and animation timelines are capped to a low
/// frame rate, once, before the window shows.
/// </summary>
internal static class LowEndMode
{
    private static bool _applied;

    /// <summary>Switches it on for the rest of the process; later calls do nothing.</summary>
    public static void Apply()
    {
        // Not thread-safe; meant to be called once on the UI thread during startup.
        if (_applied)
        {
            return;
        }

        // Set before the override, so a failure there still counts as applied and is never
        // retried.
        _applied = true;
        Motion.LowEndMode = true;
        try
        {
            // caps every timeline's frame rate by default
            Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 15 });
        }
        catch (ArgumentException)
        {
            // metadata already overridden
        }
    }
}
