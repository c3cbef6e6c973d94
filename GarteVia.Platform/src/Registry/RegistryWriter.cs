using Microsoft.Win32;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Platform.Registry;

/// <summary>
/// Writes the registry, with <c>HKCU</c> redirected to the session user's hive the same way as
/// <see cref="RegistryReader"/>.
/// </summary>
public sealed class RegistryWriter(bool userMismatch) : IRegistryWriter
{
    /// <summary>
    /// CreateSubKey opens the key when it already exists and creates any missing parents; the
    /// handle is only needed to dispose.
    /// </summary>
    public void CreateKey(RegistryPath key)
    {
        var (hive, subKey) = RegistryReader.Resolve(key, userMismatch);
        using var root = RegistryKey.OpenBaseKey(hive, View(key));
        using var created = root.CreateSubKey(subKey, writable: true);
    }

    public void SetValue(RegistryPath key, string valueName, RegistryValue value)
    {
        // Unlike CreateKey, this needs the key to exist already.
        using var opened = RegistryReader.Open(key, userMismatch, writable: true)
            ?? throw new InvalidOperationException($"The registry key {key} doesn't exist.");
        // A value of any other case writes nothing.
        switch (value)
        {
            // Unchecked casts wrap instead of throwing, so the stored bits are kept: a DWORD of
            // 0xFFFFFFFF goes in as -1, the same four bytes.
            case RegistryValue.DWord v: opened.SetValue(valueName, unchecked((int)v.Value), RegistryValueKind.DWord); break;
            case RegistryValue.QWord v: opened.SetValue(valueName, unchecked((long)v.Value), RegistryValueKind.QWord); break;
            case RegistryValue.Str v: opened.SetValue(valueName, v.Value, RegistryValueKind.String); break;
            case RegistryValue.ExpandStr v: opened.SetValue(valueName, v.Value, RegistryValueKind.ExpandString); break;
            case RegistryValue.MultiStr v: opened.SetValue(valueName, v.Values.ToArray(), RegistryValueKind.MultiString); break;
            case RegistryValue.Bin v: opened.SetValue(valueName, v.Bytes.ToArray(), RegistryValueKind.Binary); break;
            // Bytes of an unknown type are written as RegistryValueKind.None.
            case RegistryValue.Other v: opened.SetValue(valueName, v.Bytes.ToArray(), RegistryValueKind.None); break;
        }
    }

    public void DeleteValue(RegistryPath key, string valueName)
    {
        // A missing key or value is no error.
        using var opened = RegistryReader.Open(key, userMismatch, writable: true);
        opened?.DeleteValue(valueName, throwOnMissingValue: false);
    }

    public bool DeleteKeyIfEmpty(RegistryPath key)
    {
        // Opened read-only just to check emptiness, and closed before the delete.
        using (var opened = RegistryReader.Open(key, userMismatch, writable: false))
        {
            // Already gone counts as deleted; anything still inside keeps it.
            if (opened is null) return true;
            if (opened.SubKeyCount > 0 || opened.ValueCount > 0) return false;
        }
        // Deleted through its base key; throwOnMissingSubKey false covers the key vanishing after
        // the check.
        var (hive, subKey) = RegistryReader.Resolve(key, userMismatch);
        using var root = RegistryKey.OpenBaseKey(hive, View(key));
        root.DeleteSubKey(subKey, throwOnMissingSubKey: false);
        return true;
    }

    /// <summary>
    /// Any view other than Wow6432 uses the 64-bit view.
    /// </summary>
    private static RegistryView View(RegistryPath key) =>
        key.View == RegistryViewKind.Wow6432 ? RegistryView.Registry32 : RegistryView.Registry64;
}
