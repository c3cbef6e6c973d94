namespace GarteVia.Core.Crosshair;

/// <summary>
/// The small dot-matrix letters a text layer is drawn in: 5 pixels wide and 7 tall, with one
/// empty column between letters, so a line of n letters is 6n - 1 pixels wide.
/// </summary>
public static class CrosshairFont
{
    /// <summary>Every letter the font can draw, space aside.</summary>
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!?.,:-+/#%()'=*<>";

    /// <summary>
    /// Seven rows per letter, in the order of <see cref="Letters"/>; each row is one digit of
    /// base 32, its five bits the pixels from left to right.
    /// </summary>
    private const string Rows =
        "EHHVHHH" + "UHHUHHU" + "EHGGGHE" + "SIHHHIS" + "VGGUGGV" + "VGGUGGG" + "EHGNHHF" + "HHHVHHH" + "E44444E"
        + "72222IC" + "HIKOKIH" + "GGGGGGV" + "HRLLHHH" + "HHPLJHH" + "EHHHHHE" + "UHHUGGG" + "EHHHLID" + "UHHUKIH"
        + "FGGE11U" + "V444444" + "HHHHHHE" + "HHHHHA4" + "HHHLLLA" + "HHA4AHH" + "HHHA444" + "V1248GV" + "EHJLPHE"
        + "4C4444E" + "EH1248V" + "V2421HE" + "26AIV22" + "VGU11HE" + "68GUHHE" + "V124888" + "EHHEHHE" + "EHHF12C"
        + "4444004" + "EH12404" + "00000CC" + "0000C48" + "0CC0CC0" + "000V000" + "044V440" + "01248G0" + "AAVAVAA"
        + "OP248J3" + "2488842" + "8422248" + "C480000" + "00V0V00" + "04LEL40" + "248G842" + "8421248";

    /// <summary>Whether the font draws this letter; lower case counts as its capital.</summary>
    public static bool Has(char c) => Letters.Contains(char.ToUpperInvariant(c));

    /// <summary>
    /// The text as the font draws it: capitals, letters it has no drawing for left out, runs of
    /// spaces folded into one, no space at either end, and at most <paramref name="max"/> letters.
    /// </summary>
    public static string Clean(string? text, int max)
    {
        var kept = new string((text ?? string.Empty).ToUpperInvariant().Select(c => char.IsWhiteSpace(c) ? ' ' : c)
            .Where(c => c == ' ' || Has(c)).ToArray());
        var folded = string.Join(' ', kept.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return folded.Length > max ? folded[..max].TrimEnd() : folded;
    }

    /// <summary>The width of a line of text, in font pixels.</summary>
    public static int WidthOf(string text) => text.Length == 0 ? 0 : 6 * text.Length - 1;

    /// <summary>Each row's runs of lit pixels, in font pixels from the text's top left.</summary>
    public static IEnumerable<(int X, int Y, int Width)> Runs(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            int letter = Letters.IndexOf(char.ToUpperInvariant(text[i]));
            if (letter < 0) continue;
            for (int y = 0; y < 7; y++)
            {
                char digit = Rows[letter * 7 + y];
                int bits = digit <= '9' ? digit - '0' : digit - 'A' + 10;
                // Bit 4 is the leftmost pixel; a run ends at the first dark pixel after it.
                for (int x = 0; x < 5; x++)
                {
                    if ((bits >> (4 - x) & 1) == 0) continue;
                    int start = x;
                    while (x < 5 && (bits >> (4 - x) & 1) != 0) x++;
                    yield return (6 * i + start, y, x - start);
                }
            }
        }
    }
}
