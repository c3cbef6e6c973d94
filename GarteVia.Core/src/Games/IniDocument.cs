/*
 * Holds a configuration file as a list of text lines, with the encoding, BOM flag, newline style
 * and final-newline flag that Parse detects and ToBytes writes back. Every read and edit first
 * finds a section through Range, which spans from the line after a matching header up to the next
 * header, and classifies single lines with SectionHeader and KeyValue. Section and key names match
 * case-insensitively, and edits change, insert or delete only the lines they concern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarteVia.Core.Games
{
    /// <summary>
    /// A UE configuration file as its lines, edited in place with
    /// everything found outside the values left as found - its sections,
    /// its comments, its order - and written back in the notation it was
    /// read in (UTF-8 or UTF-16, BOM, line endings).
    /// </summary>
    public sealed class IniDocument
    {
        private readonly List<string> _lines;
        private readonly string _newline;
        private readonly Encoding _encoding;
        private readonly bool _bom;
        private readonly bool _finalNewline;

        private IniDocument(List<string> lines, string newline,
            Encoding encoding, bool bom, bool finalNewline)
        {
            _lines = lines;
            _newline = newline;
            _encoding = encoding;
            _bom = bom;
            _finalNewline = finalNewline;
        }

        /// <summary>The file's lines, with its encoding, BOM and line
        /// endings as read.</summary>
        public static IniDocument Parse(byte[] bytes)
        {
            System.ArgumentNullException.ThrowIfNull(bytes);

            Encoding encoding = new UTF8Encoding(false);
            bool bom = false;
            int offset = 0;
            // A UTF-8 BOM is skipped and remembered; without any BOM the bytes are read as UTF-8.
            if (bytes is [0xEF, 0xBB, 0xBF, ..])
            {
                bom = true;
                offset = 3;
            }
            else if (bytes is [0xFF, 0xFE, ..])
            {
                // FF FE is the little-endian UTF-16 BOM; the encoding is built with its BOM flag
                // set, so GetPreamble hands the same two bytes back in ToBytes.
                encoding = new UnicodeEncoding(
                    false, true);
                bom = true;
                offset = 2;
            }
            string text = encoding.GetString(bytes, offset, bytes.Length - offset);
            // A single CRLF anywhere makes CRLF the separator for every line on writing.
            string newline = text.Contains("\r\n", System.StringComparison.Ordinal)
                ? "\r\n" : "\n";
            bool finalNewline = text.EndsWith('\n');
            // For "a\r\nb\r\n" the split gives "a\r", "b\r" and ""; the carriage returns are
            // trimmed and the last empty piece is dropped below, since the final newline is kept
            // in the flag instead.
            string[] split = text.Split('\n');
            List<string> lines = [.. split.Select(l => l.TrimEnd('\r'))];
            if (finalNewline)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return new IniDocument(lines, newline, encoding, bom, finalNewline);
        }

        /// <summary>The document as text in this file's notation.</summary>
        public byte[] ToBytes()
        {
            string text = string.Join(_newline, _lines)
                + (_finalNewline ? _newline : string.Empty);
            byte[] content = _encoding.GetBytes(text);
            if (!_bom)
            {
                return content;
            }
            // UTF8Encoding(false) has an empty preamble, so a UTF-8 file read with a BOM gets EF
            // BB BF written explicitly.
            byte[] preamble = _encoding.GetPreamble().Length > 0
                ? _encoding.GetPreamble()
                : new byte[] { 0xEF, 0xBB, 0xBF };
            byte[] result = new byte[preamble.Length + content.Length];
            preamble.AsSpan().CopyTo(result);
            content.AsSpan().CopyTo(result.AsSpan(preamble.Length));
            return result;
        }

        /// <summary>Every value of a key in a section, in the file's own
        /// order.</summary>
        public IReadOnlyList<string> GetAll(string section, string key)
        {
            // A missing section gives an empty list rather than null.
            if (Range(section) is not (int begin, int end))
            {
                return Array.Empty<string>();
            }
            List<string> result = new();
            for (int i = begin; i < end; i++)
            {
                if (KeyValue(_lines[i]) is (string name, string value)
                    && string.Equals(name, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// The first value of a key in a section, null where there is
        /// none.
        /// </summary>
        public string? Get(string section, string key)
        {
            IReadOnlyList<string> all = GetAll(section, key);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>The value of a key in a section, changed in the key's
        /// first line or added after the section's last non-blank line -
        /// the section too, at the file's end, where it is missing.</summary>
        public void Set(string section, string key, string value)
        {
            (int begin, int end)? range = Range(section);
            if (range is null)
            {
                // A new section is set off by one blank line, unless the file is empty or already
                // ends in a blank line.
                if (_lines.Count > 0 && _lines[^1].Length > 0)
                {
                    _lines.Add(string.Empty);
                }
                _lines.Add("[" + section + "]");
                _lines.Add(key + "=" + value);
                return;
            }
            for (int i = range.Value.begin; i < range.Value.end; i++)
            {
                if (KeyValue(_lines[i]) is (string found, string)
                    && string.Equals(found, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first matching line changes and keeps the key's spelling as found;
                    // later duplicates of the key stay as they are.
                    _lines[i] = found + "=" + value;
                    return;
                }
            }
            // Steps back over the section's trailing blank lines, so for a section "a=1", "", ""
            // the new key goes right after "a=1" and the blanks stay before the next header.
            int at = range.Value.end;
            while (at > range.Value.begin
                && _lines[at - 1].Trim().Length == 0)
            {
                at--;
            }
            _lines.Insert(at, key + "=" + value);
        }

        /// <summary>Every line of a key in a section deleted, and the
        /// section's header with it when only blank lines are left.</summary>
        public void Remove(string section, string key)
        {
            (int begin, int end)? range = Range(section);
            if (range is null)
            {
                return;
            }
            bool removed = false;
            // Walks backwards so that RemoveAt does not shift the lines still to be visited.
            for (int i = range.Value.end - 1; i >= range.Value.begin; i--)
            {
                if (KeyValue(_lines[i]) is (string found, string)
                    && string.Equals(found, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    _lines.RemoveAt(i);
                    removed = true;
                }
            }
            if (removed)
            {
                // The range is looked up again because the deletions moved the section's end.
                range = Range(section);
                // An empty body also counts as all blank, so a header left with nothing under it
                // is removed as well.
                if (range is (int begin, int end)
                    && Enumerable.Range(begin, end - begin)
                        .All(i => _lines[i].Trim().Length == 0))
                {
                    // begin - 1 is the header line, so the header and its whole body go together.
                    _lines.RemoveRange(begin - 1, end - begin + 1);
                    // When the removed section was the file's last and the line now last is blank,
                    // that blank separator goes too, undoing what Set adds before a new section.
                    if (begin - 2 >= 0 && begin - 2 == _lines.Count - 1
                        && _lines[^1].Length == 0)
                    {
                        _lines.RemoveAt(_lines.Count - 1);
                    }
                }
            }
        }

        /// <summary>The section an option's key is set under, null where
        /// none is.</summary>
        public string? SectionOf(string key)
        {
            // Keys above the first header belong to no section and are passed over.
            string? current = null;
            foreach (string line in _lines)
            {
                if (SectionHeader(line) is (string section, _))
                {
                    current = section;
                }
                else if (current is not null
                    && KeyValue(line) is (string name, _)
                    && string.Equals(name, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>The keys of a section in the file's own order.</summary>
        public IReadOnlyList<string> KeysIn(string section)
        {
            if (Range(section) is not (int begin, int end))
            {
                return Array.Empty<string>();
            }
            List<string> result = new();
            for (int i = begin; i < end; i++)
            {
                if (KeyValue(_lines[i]) is (string name, _))
                {
                    result.Add(name);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the body as a start index and an exclusive end; only the first header with the
        /// name counts, and a later header with the same name is never reached.
        /// </summary>
        private (int, int)? Range(string section)
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                if (SectionHeader(_lines[i]) is (string name, _)
                    && string.Equals(name, section,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    int end = i + 1;
                    while (end < _lines.Count
                        && SectionHeader(_lines[end]) is null)
                    {
                        end++;
                    }
                    return (i + 1, end);
                }
            }
            return null;
        }

        private static (string section, string)? SectionHeader(string line)
        {
            string t = line.Trim();
            // Length above 2 rejects "[]"; the empty second element only serves the callers'
            // patterns.
            return t.Length > 2 && t[0] == '[' && t[^1] == ']'
                ? (t[1..^1], string.Empty) : null;
        }

        private static (string key, string value)? KeyValue(string line)
        {
            string t = line.TrimStart();
            // Comment lines starting with # or ; and header lines are not entries.
            if (t.Length == 0 || t[0] is '#' or ';' or '[')
            {
                return null;
            }
            // The equals sign is searched in the untrimmed line; a position of 0 or none rejects
            // lines with no key before it.
            int at = line.IndexOf('=', System.StringComparison.Ordinal);
            if (at <= 0)
            {
                return null;
            }
            string key = line[..at].Trim();
            // The value is not trimmed, so "Key = 5" gives key "Key" and value " 5".
            return key.Length > 0 ? (key, line[(at + 1)..]) : null;
        }
    }
}
