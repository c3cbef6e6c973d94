/*
 * Immutable record of three flags (virtual machine, sandbox, hypervisor present), serialized as
 * JSON with snake_case names.
 */
using System.Text.Json.Serialization;

namespace GarteVia.Core.SystemModel;

public sealed record VirtInfo(
    [property: JsonPropertyName("is_virtual_machine")] bool IsVirtualMachine,
    [property: JsonPropertyName("is_sandbox")] bool IsSandbox,
    [property: JsonPropertyName("hypervisor_present")] bool HypervisorPresent);
