namespace GarteVia.Platform.Apps;

/// <summary>An icon as premultiplied BGRA pixels, top row first, four bytes a pixel.</summary>
public sealed record IconPixels(int Width, int Height, byte[] Pbgra);
