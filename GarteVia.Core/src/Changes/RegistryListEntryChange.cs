using GarteVia.Core.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarteVia.Core.Changes;

/// <summary>
/// A semicolon-separated list of <c>name=value</c> entries stored in one registry value. The
/// entry is turned on or off while every other entry in the value is left alone. Both
/// directions are string operations (parse out the pairs, rewrite one, join again).
/// </summary>
public sealed record RegistryListEntryChange(
    RegistryPath Key,
    string ValueName,
    string Entry,
    string Desired) : ChangeSpec
{
    public const string KindName = "registry.listEntry";

    public override string Kind => KindName;

    /// <summary>
    /// Upper-cased so two specs naming the same key, value and entry in different case map to one
    /// target; the entry is part of it, so different entries of one value are separate targets.
    /// </summary>
    public override string TargetKey
        => $"{KindName}:{Key}\\{ValueName}|{Entry}".ToUpperInvariant();

    public override bool IsPerUser => Key.Root == RegistryRoot.CurrentUser;

    /// <summary>
    /// The value's entries in order: split on <c>;</c>, trim each piece, then the first
    /// <c>=</c> separates name from value.
    /// </summary>
    public static List<(string Name, string Value)> Parse(string text)
        => (text ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('=', 2))
            .Select(p => (p[0].Trim(), p.Length > 1 ? p[1].Trim() : string.Empty))
            .ToList();

    /// <summary>Join entries back: every entry, one trailing semicolon each, in order. Empty
    /// for no entries.</summary>
    public static string Format(IEnumerable<(string Name, string Value)> entries)
        => string.Concat(entries.Select(e => e.Name + "=" + e.Value + ";"));

    /// <summary>
    /// The text with <paramref name="name"/> set to <paramref name="value"/>, or removed when
    /// <paramref name="value"/> is null; other entries are kept in their original order and
    /// <paramref name="name"/> is matched case-insensitively.
    /// </summary>
    public static string With(string text, string name, string? value)
    {
        // An absent or non-string value arrives as null and parses to no entries, so setting an
        // entry then yields a fresh value holding only that entry.
        List<(string Name, string Value)> entries = Parse(text);
        // Only the first match is touched; a duplicate name later in the text is left as it was.
        int at = entries.FindIndex(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        if (value is null)
        {
            if (at >= 0)
            {
                entries.RemoveAt(at);
            }
        }
        else if (at >= 0)
        {
            // The stored name keeps its original spelling, so a case-only difference in the
            // requested name never rewrites it.
            entries[at] = (entries[at].Name, value);
        }
        else
        {
            entries.Add((name, value));
        }

        // Reformatting normalises the whole text: spaces around names are trimmed and every entry
        // ends in one semicolon, so "a=1 ;b" becomes "a=1;b=;".
        return Format(entries);
    }

    /// <summary>The entry's current value, or null when the entry isn't in the text.</summary>
    public static string? EntryOf(string text, string name)
        => Parse(text).Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Value).Cast<string?>().FirstOrDefault();
}
