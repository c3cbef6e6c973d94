/*
 * The sort key for process usage: CPU, memory or I/O; Cpu is zero and the default.
 */
namespace GarteVia.Core.Monitoring;

public enum BusySort
{
    Cpu,
    Memory,
    Io,
}
