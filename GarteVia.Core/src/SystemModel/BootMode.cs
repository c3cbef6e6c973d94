/*
 * How the machine booted; Normal is zero, so an unset value reads Normal.
 */
namespace GarteVia.Core.SystemModel;

public enum BootMode
{
    Normal,
    SafeMode,
    SafeModeWithNetworking,
}
