using System;
using System.Globalization;

namespace GarteVia.Core.Games
{
    /// <summary>
    /// The notations an ini entry's value can be written in - a UE
    /// configuration file's own, for a game on Unreal's engine.
    /// </summary>
    public static class IniCodecs
    {
        /// <summary>The value written in the notation, read from invariant
        /// culture text.</summary>
        public static string Format(IniCodec codec, string value) => codec switch
        {
            IniCodec.UeFloat => double.Parse(
                value, NumberStyles.Float, CultureInfo.InvariantCulture)
                .ToString("F6", CultureInfo.InvariantCulture),
            IniCodec.UeBool => bool.Parse(value) ? "True" : "False",
            IniCodec.Int => int.Parse(
                value, NumberStyles.Integer, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture),
            _ => value,
        };

        /// <summary>Whether two values in a notation name the same value -
        /// floats within 0.0005 of each other; what cannot be read in the
        /// notation is compared as trimmed text.</summary>
        public static bool Same(IniCodec codec, string? a, string? b)
        {
            if (a is null || b is null)
            {
                // Null is the same only as null.
                return a is null && b is null;
            }
            switch (codec)
            {
                case IniCodec.UeFloat:
                    if (double.TryParse(a.Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double x)
                        && double.TryParse(b.Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double y))
                    {
                        // Strictly below 0.0005: 1.0 and 1.0004 are the same, 1.0 and 1.0005 are
                        // not.
                        return System.Math.Abs(x - y) < 5e-4;
                    }
                    break;
                case IniCodec.UeBool:
                    if (bool.TryParse(a.Trim(), out bool p)
                        && bool.TryParse(b.Trim(), out bool q))
                    {
                        // bool.TryParse ignores case, so "true" and "True" are the same here.
                        return p == q;
                    }
                    break;
                case IniCodec.Int:
                    if (int.TryParse(a.Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int m)
                        && int.TryParse(b.Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int n))
                    {
                        return m == n;
                    }
                    break;
            }
            // Reached when either side cannot be read in the notation, or for a notation without
            // its own rule; ordinal, so case counts.
            return string.Equals(a.Trim(), b.Trim(), System.StringComparison.Ordinal);
        }
    }
}
