using System.Collections.Immutable;
using System.Security.Principal;
using Microsoft.Win32;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;
using GarteVia.Platform.Files;

namespace GarteVia.Platform.Registry;

/// <summary>
/// Reads the registry through the view each path names. With <paramref name="userMismatch"/> set
/// this process runs as another account than the session's user, so <c>HKCU</c> is read from that
/// user's hive under <c>HKEY_USERS</c>.
/// </summary>
public sealed class RegistryReader(bool userMismatch) : IRegistryReader
{
    public RegistryReading Read(RegistryPath key, string valueName)
    {
        using var opened = Open(key, userMismatch, writable: false);
        if (opened is null) return RegistryReading.KeyMissing;
        // Names are kept unexpanded, so an expandable string comes back as it is stored.
        var data = opened.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (data is null) return RegistryReading.ValueMissing;
        return new RegistryReading(true, opened.GetValueKind(valueName) switch
        {
            RegistryValueKind.DWord => new RegistryValue.DWord(unchecked((uint)(int)data)),
            RegistryValueKind.QWord => new RegistryValue.QWord(unchecked((ulong)(long)data)),
            RegistryValueKind.String => new RegistryValue.Str((string)data),
            RegistryValueKind.ExpandString => new RegistryValue.ExpandStr((string)data),
            RegistryValueKind.MultiString => new RegistryValue.MultiStr([.. (string[])data]),
            RegistryValueKind.Binary => new RegistryValue.Bin([.. (byte[])data]),
            // .NET reports every other type as Unknown and hands back its bytes.
            _ => new RegistryValue.Other(0, data is byte[] bytes ? [.. bytes] : ImmutableArray<byte>.Empty),
        });
    }

    public bool KeyExists(RegistryPath key)
    {
        using var opened = Open(key, userMismatch, writable: false);
        return opened is not null;
    }

    public IReadOnlyList<string> GetSubKeyNames(RegistryPath key)
    {
        using var opened = Open(key, userMismatch, writable: false);
        return opened?.GetSubKeyNames() ?? [];
    }

    public IReadOnlyList<string> GetValueNames(RegistryPath key)
    {
        using var opened = Open(key, userMismatch, writable: false);
        return opened?.GetValueNames() ?? [];
    }

    /// <summary>Opens the key, or null when it doesn't exist; <c>HKCU</c> is the session user's when the accounts differ.</summary>
    internal static RegistryKey? Open(RegistryPath key, bool userMismatch, bool writable)
    {
        var (hive, subKey) = Resolve(key, userMismatch);
        using var root = RegistryKey.OpenBaseKey(hive, key.View == RegistryViewKind.Wow6432 ? RegistryView.Registry32 : RegistryView.Registry64);
        return subKey.Length == 0 ? RegistryKey.OpenBaseKey(hive, root.View) : root.OpenSubKey(subKey, writable);
    }

    internal static (RegistryHive Hive, string SubKey) Resolve(RegistryPath key, bool userMismatch)
    {
        if (key.Root == RegistryRoot.CurrentUser && userMismatch)
        {
            var sid = InteractiveUser.Find()?.Sid ?? throw new InvalidOperationException("Nobody is signed in, so there is no user's registry to use.");
            return (RegistryHive.Users, key.SubKey.Length == 0 ? sid : sid + "\\" + key.SubKey);
        }
        return (key.Root switch
        {
            RegistryRoot.LocalMachine => RegistryHive.LocalMachine,
            RegistryRoot.CurrentUser => RegistryHive.CurrentUser,
            RegistryRoot.Users => RegistryHive.Users,
            _ => RegistryHive.ClassesRoot,
        }, key.SubKey);
    }
}
