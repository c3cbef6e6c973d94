using GarteVia.Core.Localization;
using GarteVia.Core.SystemModel;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Actions;

/// <summary>
/// A full Winsock reset, used when the network is broken for everything for no visible reason.
/// It needs a restart and is the most aggressive of the repair actions, so it is Moderate and
/// confirmed, never the same one-click as a cache flush.
/// </summary>
public sealed class WinsockResetAction : IOneShotAction {

  public string Id => "action.winsock-reset";
  public string Name => Loc.T("Reset Winsock (advanced)");

  public string Description => Loc.T(
    "Resets Windows' network socket settings. Needs a restart. VPN, proxy or security software may need reinstalling afterwards.");

  public Risk Risk => Risk.Moderate;

  public bool PerUser => false;

  private readonly INetworkRepairTools _tools;

  public WinsockResetAction(INetworkRepairTools tools) => _tools = tools;

  /// <summary>
  /// Always applicable; the Moderate risk, not applicability, is what keeps it from being a
  /// one-click step.
  /// </summary>
  public Applicability IsApplicable(SystemInfo system) => Applicability.Yes;

  /// <summary>
  /// The plan lists no byte or file counts, only the command and the restart it needs.
  /// </summary>
  public Task<ActionPlan> PlanAsync(CancellationToken cancellationToken)
    => Task.FromResult(new ActionPlan(Id, Name, null, null, [Loc.T("netsh winsock reset (restart needed afterwards)")]));

  /// <summary>
  /// Success only means the reset command reported success; the change takes effect after a
  /// restart, which this action does not start.
  /// </summary>
  public Task<ActionOutcome> ExecuteAsync(CancellationToken cancellationToken)
    => Task.FromResult(_tools.ResetWinsock()
      ? new ActionOutcome(true, Loc.T("Winsock reset. Restart your PC to finish."))
      : new ActionOutcome(false, Loc.T("Winsock couldn't be reset.")));
}
