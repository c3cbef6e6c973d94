using System.Net;
using GarteVia.Core.Localization;
using GarteVia.Core.NetworkTests;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Actions;

/// <summary>
/// A network that stopped working keeps stale answers: Windows caches addresses, and the router's
/// address for your PC can change while you aren't looking. Clearing the DNS cache forces a fresh
/// lookup, a DHCP renew asks the router for a current address, and then it waits for the PC to see
/// the router again. It deliberately does NOT reset Winsock or the TCP/IP stack: that needs a
/// restart, and it is a different, more aggressive action.
/// </summary>
public sealed class NetworkRepairAction : IOneShotAction {

  public string Id => "action.network-repair";
  public string Name => Loc.T("Network Repair");

  public string Description => Loc.T(
    "Clears the DNS cache and asks your router for a fresh network address. Your internet drops for a few seconds.");

  public Risk Risk => Risk.Safe;

  public bool PerUser => false;

  /// <summary>
  /// Seconds to wait for the PC to see its router again after the renew.
  /// </summary>
  private const int ReconnectWaitSeconds = 30;

  private readonly INetworkRepairTools _tools;
  private readonly IPinger _pinger;
  private readonly Func<SystemInfo> _system;
  private readonly TimeProvider _time;

  public NetworkRepairAction(INetworkRepairTools tools, IPinger pinger, Func<SystemInfo> system, TimeProvider time) {
    _tools = tools;
    _pinger = pinger;
    _system = system;
    _time = time;
  }

  /// <summary>
  /// A remote session is refused because renewing the address would drop the connection that is
  /// controlling the PC.
  /// </summary>
  public Applicability IsApplicable(SystemInfo s) {
    ArgumentNullException.ThrowIfNull(s);
    return s.Session.IsRemote
      ? Applicability.No(Loc.T("You're controlling this PC remotely; renewing the network address would cut the connection."))
      : Applicability.Yes;
  }

  public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken) {
    // The plan reads the system snapshot now; ExecuteAsync reads it again, so the adapter named
    // here can differ from the one renewed.
    var active = _system().Network?.Active;
    IReadOnlyList<string> changes = new[] {
      Loc.T("Clear the DNS cache"),
      active is null
        ? Loc.T("No active network adapter: address renewal will be skipped")
        : Loc.T($"Release and renew the network address of \"{active.Name}\" (skipped for a fixed IP)"),
      Loc.T("Check that your router answers again (up to 30 seconds)")
    };
    return Task.FromResult(new ActionPlan(Id, Name, null, null, changes));
  }

  public async Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken) {
    var steps = new List<string>();

    _tools.FlushDnsCache();
    steps.Add(Loc.T("DNS cache cleared"));

    var system = _system();
    var active = system.Network?.Active;
    // With no active adapter the renew is skipped, but the DNS flush above has already run.
    if (active is not null) {
      // A fixed IP address is reported as such rather than as a renewal.
      steps.Add(_tools.ReleaseAndRenew(active.InterfaceGuid) switch {
        DhcpOutcome.Renewed => Loc.T("network address renewed"),
        DhcpOutcome.FixedIp => Loc.T("fixed IP address: nothing to renew"),
        _ => Loc.T("the network address couldn't be renewed")
      });
    }

    // Wait for the PC to see its router again.
    var recovered = false;
    // Without a gateway that parses as an IP address there is nothing to ping, so the outcome is
    // reported as done rather than as restored or still offline.
    if (system.Network?.Gateway is { } gateway && IPAddress.TryParse(gateway, out var router)) {
      var deadline = _time.GetUtcNow() + TimeSpan.FromSeconds(ReconnectWaitSeconds);
      // The deadline comes from the injected TimeProvider, so tests can advance time; each round
      // is a one-second ping then a one-second delay, giving roughly fifteen tries in the 30
      // seconds.
      while (!recovered && _time.GetUtcNow() < deadline) {
        // A null reply counts as no answer from the router.
        recovered = await _pinger.PingAsync(router, TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false) is not null;
        if (!recovered) {
          await Task.Delay(TimeSpan.FromSeconds(1), _time, cancellationToken).ConfigureAwait(false);
        }
      }
      steps.Add(recovered ? Loc.T("connection restored") : Loc.T("still offline"));
      return recovered
        ? new ActionOutcome(true, Loc.T($"Connection restored: {string.Join(", ", steps)}."))
        : new ActionOutcome(false, Loc.T($"Still offline. Restart your PC. ({string.Join(", ", steps)})"));
    }

    return new ActionOutcome(true, Loc.T($"Done: {string.Join(", ", steps)}."));
  }
}
