/*
 * Queries, stops and starts Windows services. Every call goes through Open, which throws
 * ArgumentException for any name outside a three-entry set that ignores case. Each method opens
 * and disposes its own controller, so no state carries between calls.
 */
using System.ServiceProcess;
using GarteVia.Core.Actions;

namespace GarteVia.Platform.Actions;

/// <summary>
/// Thin wrapper around <see cref="ServiceController"/>. The named-specifics
/// index (bits, wuauserv, TrustedInstaller) stops us being a generic
/// "control any service" surface from the executor.
/// </summary>
public sealed class ServiceControl : IServiceControl
{
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "wuauserv", "bits", "TrustedInstaller",
    };

    public bool IsRunning(string service)
    {
        using var controller = Open(service);
        // Pending states such as StartPending or StopPending count as running here.
        try { return controller.Status != ServiceControllerStatus.Stopped; }
        catch (InvalidOperationException) { return false; }    // not installed
    }

    public bool Stop(string service, TimeSpan timeout)
    {
        using var controller = Open(service);
        try
        {
            // A service that is already stopped returns true without a stop request being sent.
            if (controller.Status == ServiceControllerStatus.Stopped) return true;
            controller.Stop();
            // When the timeout passes this throws TimeoutException and the method returns false,
            // but the stop request has already been sent.
            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            return false;
        }
    }

    public void Start(string service)
    {
        using var controller = Open(service);
        // Start returns as soon as the request is sent and does not wait for Running.
        try { controller.Start(); }
        catch (InvalidOperationException) { /* already running, or broken */ }
    }

    private static ServiceController Open(string service)
    {
        if (!Allowed.Contains(service))
            throw new ArgumentException($"Service {service} isn't allowed.", nameof(service));
        return new ServiceController(service);
    }
}
