using System.Text.Json.Nodes;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Changes;

/// <summary>A handler whose apply may create registry keys, which the undo then removes again when they are empty.</summary>
public interface ICreatesRegistryKeys
{
    void RemoveCreatedKeysIfEmpty(ChangeSpec spec, JsonNode? original, IMachineReader reader, IMachineWriter writer);
}
