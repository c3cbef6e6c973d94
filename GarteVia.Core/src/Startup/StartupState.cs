/*
 * A startup entry's state; Enabled is zero, so an unset value reads Enabled rather than Unknown.
 */
namespace GarteVia.Core.Startup;

public enum StartupState
{
    Enabled,
    Disabled,
    Unknown,
}
