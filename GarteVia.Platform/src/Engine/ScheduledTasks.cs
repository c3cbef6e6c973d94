using System.Xml;
using System.Xml.Linq;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Engine;

/// <summary>Scheduled tasks through schtasks, reading the task's XML so no translated text is parsed.</summary>
public sealed class ScheduledTasks : IScheduledTaskReader, IScheduledTaskWriter
{
    private static readonly XNamespace Task = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    public ScheduledTaskState Read(string taskPath)
    {
        var result = SystemCommand.Run("schtasks.exe", ["/Query", "/TN", taskPath, "/XML"], TimeSpan.FromSeconds(30));
        // schtasks fails for a task this build of Windows doesn't have.
        if (!result.Succeeded) return ScheduledTaskState.Missing;
        try
        {
            // A task without the Enabled setting is enabled.
            var enabled = XDocument.Parse(result.Output).Root?.Element(Task + "Settings")?.Element(Task + "Enabled")?.Value;
            return enabled is "false" ? ScheduledTaskState.Disabled : ScheduledTaskState.Enabled;
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException($"schtasks' description of {taskPath} couldn't be read: {ex.Message}");
        }
    }

    public void SetEnabled(string taskPath, bool enabled)
    {
        var result = SystemCommand.Run("schtasks.exe", ["/Change", "/TN", taskPath, enabled ? "/ENABLE" : "/DISABLE"], TimeSpan.FromSeconds(30));
        if (!result.Succeeded) throw new InvalidOperationException($"Couldn't {(enabled ? "enable" : "disable")} the task {taskPath}: {result.Output}");
    }
}
