using System;
using System.Linq;

namespace GarteVia.Core.Crosshair
{
    /// <summary>
    /// The soft glow around a crosshair: the crosshair blurred and made stronger than it is.
    /// Pixels that the blur barely reaches are left clear.
    /// </summary>
    public static class CrosshairGlow
    {
        /// <summary>How much brighter the blurred crosshair is kept before fading.</summary>
        private const double Gain = 2.5;

        /// <summary>
        /// The glow as bgra: the crosshair blurred, its coverage raised by the gain and scaled by
        /// the strength. Pixels the blur barely reaches are left clear.
        /// </summary>
        public static byte[] Make(byte[] bgra, int width, int height, int glow, int strength)
        {
            ArgumentNullException.ThrowIfNull(bgra);
            // Only the first width × height × 4 bytes are read, so a longer buffer is accepted.
            if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            {
                throw new ArgumentException("The pixels don't match the size.", nameof(bgra));
            }
            byte[] made = new byte[width * height * 4];
            // Glow is held to 0..8. At 0 the result is fully clear.
            glow = Math.Clamp(glow, 0, CrosshairDesign.Limits.MaxGlow);
            if (glow == 0)
            {
                return made;
            }
            double[] weights = Kernel(glow);
            float[] source = new float[width * height * 4];
            for (int i = 0; i < source.Length; i++)
            {
                source[i] = bgra[i];
            }
            float[] across = new float[source.Length], blurred = new float[source.Length];
            // The blur is separable: rows first, then columns over the row result, which gives the
            // full two-way blur.
            Blur(source, across, width, height, weights, true);
            Blur(across, blurred, width, height, weights, false);
            // Strength is a percentage held to 10..100, so the glow is never weaker than a tenth.
            double strengthened = Math.Clamp(strength, CrosshairDesign.Limits.MinGlowStrength, CrosshairDesign.Limits.MaxGlowStrength) / 100.0;
            for (int i = 0; i < width * height; i++)
            {
                int offset = i * 4;
                float coverage = blurred[offset + 3];
                // Pixels with almost no blurred coverage are left at zero, which also keeps the
                // division below away from zero.
                if (coverage < 0.5f)
                {
                    continue;
                }
                // Coverage is raised by the gain and capped at full. Coverage 51 gives 0.2 × 2.5 =
                // 0.5, which at strength 100 becomes an alpha of 128. Any coverage of 102 or more
                // reaches full before strength applies.
                double alpha = Math.Min(1, coverage / 255 * Gain) * strengthened;
                // Colours are scaled by the same ratio as the alpha, so their balance against
                // coverage holds after the gain.
                double scale = alpha * 255 / coverage;
                made[offset + 0] = (byte)Math.Clamp(Math.Round(blurred[offset + 0] * scale), 0, 255);
                made[offset + 1] = (byte)Math.Clamp(Math.Round(blurred[offset + 1] * scale), 0, 255);
                made[offset + 2] = (byte)Math.Clamp(Math.Round(blurred[offset + 2] * scale), 0, 255);
                made[offset + 3] = (byte)Math.Clamp(Math.Round(alpha * 255), 0, 255);
            }
            return made;
        }

        /// <summary>The blur's weights, falling off from its middle and summing to one over both sides.</summary>
        private static double[] Kernel(int glow)
        {
            // Sigma never goes below 0.6, so glow 1 still falls off smoothly. Glow 4 gives sigma
            // 2.
            double sigma = Math.Max(0.6, glow / 2.0);
            double[] weights = new double[glow + 1];
            for (int i = 0; i <= glow; i++)
            {
                weights[i] = Math.Exp(-(i * i) / (2 * sigma * sigma));
            }
            // The outer weights are counted twice, once for each side of the middle, so a full
            // pass sums to one.
            double total = (weights[0] + 2 * weights.Skip(1).Sum());
            return [.. weights.Select(w => w / total)];
        }

        /// <summary>One direction of the blur, reading what's past an edge as nothing rather than extending it.</summary>
        private static void Blur(float[] source, float[] target, int width, int height, double[] kernel, bool horizontal)
        {
            int radius = kernel.Length - 1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double b = 0, g = 0, r = 0, a = 0;
                    for (int i = -radius; i <= radius; i++)
                    {
                        (int nx, int ny) = horizontal ? (x + i, y) : (x, y + i);
                        // Samples past the edge count as zero and are not renormalised, so the
                        // glow fades toward the image's borders.
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        {
                            continue;
                        }
                        double weight = kernel[Math.Abs(i)];
                        int offset = (ny * width + nx) * 4;
                        b += source[offset + 0] * weight;
                        g += source[offset + 1] * weight;
                        r += source[offset + 2] * weight;
                        a += source[offset + 3] * weight;
                    }
                    int at = (y * width + x) * 4;
                    target[at + 0] = (float)b;
                    target[at + 1] = (float)g;
                    target[at + 2] = (float)r;
                    target[at + 3] = (float)a;
                }
            }
        }
    }
}
