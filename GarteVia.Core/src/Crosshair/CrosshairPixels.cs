namespace GarteVia.Core.Crosshair;

/// <summary>A decoded picture, four bytes a pixel.</summary>
public sealed class CrosshairPixels
{
	/// <param name="rgba">Rows downwards, which is how every image decoder hands them over.</param>
	public CrosshairPixels(int width, int height, byte[] rgba)
	{
		ArgumentNullException.ThrowIfNull(rgba);
		ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

		// Widened to long so a large width times height cannot overflow int and pass the check by
		// wrapping.
		if (rgba.Length != (long)width * height * 4)
		{
			throw new ArgumentException("Four bytes a pixel are needed.", nameof(rgba));
		}

		Width = width;
		Height = height;
		Rgba = rgba;
	}

	public int Width { get; }
	public int Height { get; }
	public byte[] Rgba { get; }

	/// <summary>The pixel, alpha and all, as red, green, blue and alpha.</summary>
	public (byte Red, byte Green, byte Blue, byte Alpha) this[int x, int y]
	{
		get
		{
			// No bounds check on x or y: an x past the row end reads into the next row rather than
			// throwing.
			int index = (y * Width + x) * 4;
			return (Rgba[index], Rgba[index + 1], Rgba[index + 2], Rgba[index + 3]);
		}
	}

	/// <summary>All of them see-through is a file that draws nothing — almost certainly an export that lost its picture.</summary>
	public bool HasVisiblePixel
	{
		get
		{
			// Starts at 3 and steps by 4 so only alpha bytes are read; a pixel with colour but
			// alpha 0 still counts as invisible.
			for (int i = 3; i < Rgba.Length; i += 4)
			{
				if (Rgba[i] != 0)
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <remarks>The order Windows bitmaps use: red and blue swapped.</remarks>
	public byte[] ToBgra()
	{
		var bgra = new byte[Rgba.Length];

		for (int i = 0; i < Rgba.Length; i += 4)
		{
			// Bytes 0 and 2 swap; green and alpha stay where they are. A new array is returned and
			// Rgba is left as it was.
			bgra[i] = Rgba[i + 2];
			bgra[i + 1] = Rgba[i + 1];
			bgra[i + 2] = Rgba[i];
			bgra[i + 3] = Rgba[i + 3];
		}

		return bgra;
	}
}
