/*
 * Starts an update executable with arguments, waiting up to a timeout for its result.
 */
using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Updates;

public interface IUpdateLauncher
{
    Task<UpdateStartResult> StartAndWaitAsync(WinPath exe, IReadOnlyList<string> args, TimeSpan timeout, CancellationToken cancellationToken);
}
