using GarteVia.Core.Hardware;
using GarteVia.Core.Localization;

namespace GarteVia.Presentation.Services;

/// <summary>How a Windows command that did not succeed is told to the user.</summary>
public static class RunnerFeedback
{
    /// <summary>
    /// <paramref name="failed"/>, followed by what the command printed, as Windows said it; just
    /// <paramref name="failed"/> when it printed nothing.
    /// </summary>
    public static string Friendly(CommandResult result, string failed)
    {
        ArgumentNullException.ThrowIfNull(result);
        var said = result.Output.Trim();
        return string.IsNullOrEmpty(said) ? failed : Loc.T($"{failed} Windows said: {said}");
    }
}
