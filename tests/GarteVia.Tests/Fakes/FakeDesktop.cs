using System.Net;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Actions;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.Resources;
using GarteVia.Core.Startup;
using GarteVia.Core.SystemModel;
using GarteVia.Presentation.Services;

namespace GarteVia.Tests.Fakes;

/// <summary>The window's side of the desktop, for the GUI's view models: a PC that reads as the facts given, a network
/// that never answers, an empty startup folder, toasts and themes that go nowhere, and files saved and links opened
/// that are only kept.</summary>
public sealed class FakeDesktop(SystemFacts facts) : IToastService, IThemeService, IFileSaver, IShellActions, ISystemSnapshot,
    IPinger, IHostResolver, IStartupFiles, INetworkRepairTools
{
    public SystemInfo? Current { get; } = SystemInfoBuilder.Build(facts);

    public void Show(ToastKind kind, string title, string message) { }

    public void Apply(AppTheme theme) { }

    /// <summary>The last file saved, under the name suggested, which is also the path the save answers.</summary>
    public (string Name, string Content)? Saved { get; private set; }

    public Task<string?> SaveTextAsync(string suggestedName, string filter, string content)
    {
        Saved = (suggestedName, content);
        return Task.FromResult<string?>(suggestedName);
    }

    /// <summary>Every mail, website and shortcut opened, in turn.</summary>
    public List<string> Opened { get; } = [];

    public void OpenMail(string address) => Opened.Add("mailto:" + address);

    public void OpenMail(string address, string subject) => Opened.Add($"mailto:{address}?subject={subject}");

    public void OpenWebsite(Uri url) => Opened.Add(url.ToString());

    public void OpenShortcut(ShortcutItem shortcut) => Opened.Add(shortcut.FileName);

    public void OpenLogsFolder() { }

    /// <summary>The last text put on the clipboard.</summary>
    public string? Copied { get; private set; }

    public bool CopyText(string text)
    {
        Copied = text;
        return true;
    }

    public void Exit() { }

    /// <summary>What every ping answers, in milliseconds; null (the default) is no answer.</summary>
    public double? PingMs { get; set; }

    public Task<double?> PingAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(PingMs);

    public Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<IPAddress>>([]);

    public IReadOnlyList<string> ListStartupFolder(WinPath folder) => [];

    public string? Publisher(string commandOrShortcut) => null;

    public void FlushDnsCache() { }

    public bool ResetWinsock() => false;

    public DhcpOutcome ReleaseAndRenew(Guid adapter) => DhcpOutcome.Failed;
}
