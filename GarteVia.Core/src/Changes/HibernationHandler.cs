/*
 * Plugs hibernation into the shared toggle logic: it reads and writes through the machine's power
 * interface and rebuilds a HibernationChange from a stored state.
 */
using GarteVia.Core.Localization;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>
/// Switches hibernation on or off.
/// </summary>
public sealed class HibernationHandler : ToggleHandler<HibernationChange>
{
    public override string Kind => HibernationChange.KindName;

    protected override string What => Loc.T("Hibernation");

    /// <summary>
    /// A null here means the state is unreadable, and the toggle logic then reports the restore as
    /// not faithful.
    /// </summary>
    protected override bool? Read(IMachineReader machine) => machine.Power.ReadHibernation();

    protected override void Write(IMachineWriter writer, bool enabled) =>
        writer.Power.SetHibernation(enabled);

    protected override HibernationChange Create(bool enabled) => new(enabled);
}
