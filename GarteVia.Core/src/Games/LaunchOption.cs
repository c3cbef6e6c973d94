/*
 * Records pairing a launch option with its description or rebuttal.
 */
namespace GarteVia.Core.Games
{
    public sealed record LaunchOption(string Option, string What, string Effect);

    public sealed record LaunchMyth(string Option, string Why);
}
