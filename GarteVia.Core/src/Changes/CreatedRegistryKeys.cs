using GarteVia.Core.Machine;
using System.Text.Json.Nodes;

namespace GarteVia.Core.Changes;

/// <summary>The key-creation half of an exact undo (<see cref="RegistryValueHandler"/>'s
/// <c>keyExisted</c>): after the value is back to whatever it was, the key
/// that was made for it goes again — or just as much of it as is left
/// empty. A chain the original did contribute to isn't touched.</summary>
public static class CreatedRegistryKeys
{
	public static void RemoveIfEmpty(
		Abstractions.RegistryPath key, JsonNode original,
		IMachineReader reader, IMachineWriter writer)
	{
		ArgumentNullException.ThrowIfNull(original);
		ArgumentNullException.ThrowIfNull(reader);
		ArgumentNullException.ThrowIfNull(writer);
		if (original["keyExisted"]?.GetValue<bool>() is not false) return;
		var deepestExisting =
			original["deepestExistingKey"]?.GetValue<string>() ?? string.Empty;
		while (key.SubKey.Length > 0
			&& !string.Equals(key.SubKey, deepestExisting,
				StringComparison.OrdinalIgnoreCase))
		{
			if (reader.Registry.KeyExists(key)
				&& !writer.Registry.DeleteKeyIfEmpty(key))
				return;
			var slash = key.SubKey.LastIndexOf('\\');
			key = new Abstractions.RegistryPath(
				key.Root, slash < 0 ? string.Empty : key.SubKey[..slash],
				key.View);
		}
	}
}
