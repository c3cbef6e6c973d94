/*
 * Base record for changes: a kind name, a target key, and a per-user flag that is off by default.
 */
namespace GarteVia.Core.Changes;

public abstract record ChangeSpec
{
    public abstract string Kind { get; }

    public abstract string TargetKey { get; }

    public virtual bool IsPerUser => false;
}
