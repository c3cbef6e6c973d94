using System.Globalization;
using System.Text;

namespace GarteVia.Core.Games;

/// <summary>
/// A Source-engine cfg or KeyValues file as its lines (<c>fps_max 400</c>, <c>"setting.mat_vsync" "0"</c>),
/// edited in place: comments, other lines and the file's line endings and BOM stay as found.
/// </summary>
public sealed class CfgDocument
{
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly List<string> _lines;
    private readonly string _newline;
    private readonly bool _bom;
    private readonly bool _finalNewline;

    private CfgDocument(List<string> lines, string newline, bool bom, bool finalNewline)
    {
        _lines = lines;
        _newline = newline;
        _bom = bom;
        _finalNewline = finalNewline;
    }

    /// <summary>The file's lines, read as UTF-8.</summary>
    public static CfgDocument Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        bool bom = bytes is [0xEF, 0xBB, 0xBF, ..];
        string text = Utf8.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0));
        bool finalNewline = text.EndsWith('\n');
        List<string> lines = [.. text.Split('\n').Select(l => l.TrimEnd('\r'))];
        if (finalNewline) lines.RemoveAt(lines.Count - 1);
        return new CfgDocument(lines, text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n", bom, finalNewline);
    }

    /// <summary>A file that doesn't exist yet.</summary>
    public static CfgDocument Empty() => new([], "\r\n", false, true);

    /// <summary>Whether two values read the same to the game: quotes and spacing aside, and 400 the same as 400.0.</summary>
    public static bool Same(string? a, string? b)
    {
        if (a is null || b is null) return a is null && b is null;
        a = a.Trim().Trim('"');
        b = b.Trim().Trim('"');
        return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
               && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            ? x == y
            : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Nothing but blank lines.</summary>
    public bool IsBlank => _lines.All(string.IsNullOrWhiteSpace);

    /// <summary>Every value the file gives the cvar, in the file's order.</summary>
    public IReadOnlyList<string> GetAll(string name) =>
        _lines.SelectMany(Statements).Where(s => Is(s, name)).Select(s => s[1].Text).ToList();

    /// <summary>The value the game ends up with (the last one), null where there is none.</summary>
    public string? Get(string name) => GetAll(name) is { Count: > 0 } all ? all[^1] : null;

    /// <summary>False when the cvar shares a line with other commands, which is not rewritten.</summary>
    public bool IsEditable(string name) =>
        !_lines.Select(Statements).Any(line => line.Count > 1 && line.Any(s => Is(s, name)));

    /// <summary>The cvar's value, changed where it has a line of its own (quoted as it was), or added at the end.</summary>
    public void Set(string name, string value)
    {
        bool found = false;
        for (int i = 0; i < _lines.Count; i++)
        {
            if (Statements(_lines[i]) is not [var s] || !Is(s, name)) continue;
            var v = s[1];
            string text = _lines[i][v.Start] == '"' ? "\"" + value + "\"" : value;
            _lines[i] = _lines[i][..v.Start] + text + _lines[i][v.End..];
            found = true;
        }
        if (!found) _lines.Add(name + " " + value);
    }

    /// <summary>Drops the lines that only set the cvar.</summary>
    public void Remove(string name) => _lines.RemoveAll(l => Statements(l) is [var s] && Is(s, name));

    /// <summary>The document as bytes, with the line endings and BOM it was read with.</summary>
    public byte[] ToBytes()
    {
        byte[] content = Utf8.GetBytes(string.Join(_newline, _lines) + (_finalNewline && _lines.Count > 0 ? _newline : string.Empty));
        return _bom ? [0xEF, 0xBB, 0xBF, .. content] : content;
    }

    private static bool Is(List<Token> statement, string name) =>
        statement.Count == 2 && string.Equals(statement[0].Text, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The commands on one line, split at <c>;</c>, each as its words; a <c>//</c> comment ends the line.</summary>
    private static List<List<Token>> Statements(string line)
    {
        List<List<Token>> statements = [[]];
        int i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            if (c == '/' && i + 1 < line.Length && line[i + 1] == '/') break;
            if (c == ';') statements.Add([]);
            if (c == ';' || char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            int start = i;
            if (c == '"')
            {
                int close = line.IndexOf('"', i + 1);
                i = close < 0 ? line.Length : close + 1;
                statements[^1].Add(new Token(start, i, line[(start + 1)..(close < 0 ? line.Length : close)]));
                continue;
            }
            while (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] is not ';' and not '"') i++;
            statements[^1].Add(new Token(start, i, line[start..i]));
        }
        return statements.Where(s => s.Count > 0).ToList();
    }

    /// <summary>One word of a command; <see cref="Start"/> and <see cref="End"/> take in its quotes.</summary>
    private sealed record Token(int Start, int End, string Text);
}
