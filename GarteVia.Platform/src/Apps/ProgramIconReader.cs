using System.Runtime.InteropServices;
using System.Xml.Linq;
using GarteVia.Core.Apps;

namespace GarteVia.Platform.Apps;

/// <summary>
/// A program's icon as the shell draws it, through IShellItemImageFactory: a file's own icon, or a
/// packaged app's tile from the Apps folder. Runs on an STA thread.
/// </summary>
public static unsafe partial class ProgramIconReader
{
    private static readonly Guid ImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");
    /// <summary>SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY: the icon, never a thumbnail of the file's content.</summary>
    private const int IconOnly = 0x1 | 0x4;

    private struct Size
    {
        public int Cx, Cy;
    }

    private struct Bitmap
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, BitsPixel;
        public nint Bits;
    }

    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHCreateItemFromParsingName(string path, nint bindContext, in Guid iid, out nint item);

    [LibraryImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static partial int GetObject(nint bitmap, int size, void* info);

    [LibraryImport("gdi32.dll")]
    private static partial int GetDIBits(nint dc, nint bitmap, uint start, uint lines, void* bits, BitmapInfoHeader* info, uint usage);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint gdiObject);

    [LibraryImport("user32.dll")]
    private static partial nint GetDC(nint window);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint window, nint dc);

    /// <param name="source">A file, or "appx:family|location" for a packaged app (<see cref="ProgramPaths.ForPackage"/>).</param>
    /// <returns>Null when the shell has no icon for it.</returns>
    public static IconPixels? Read(string source, int size)
    {
        var name = ProgramPaths.TryParsePackage(source, out var family, out var location) ? AppsFolderName(family, location) : source;
        if (name is null || SHCreateItemFromParsingName(name, 0, ImageFactory, out var item) != 0) return null;
        nint bitmap = 0;
        try
        {
            // IShellItemImageFactory::GetImage is the first method after IUnknown's three.
            var getImage = (delegate* unmanaged[Stdcall]<nint, Size, int, nint*, int>)(*(void***)item)[3];
            if (getImage(item, new Size { Cx = size, Cy = size }, IconOnly, &bitmap) != 0 || bitmap == 0) return null;
            return Pixels(bitmap);
        }
        finally
        {
            if (bitmap != 0) DeleteObject(bitmap);
            Marshal.Release(item);
        }
    }

    /// <summary>"shell:AppsFolder\family!app", with the app id from the package's manifest.</summary>
    private static string? AppsFolderName(string family, string location)
    {
        try
        {
            var manifest = XDocument.Load(Path.Combine(location, "AppxManifest.xml"));
            var app = manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "Application")?.Attribute("Id")?.Value;
            return app is null ? null : $@"shell:AppsFolder\{family}!{app}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>The bitmap's 32-bit pixels, top row first; the shell hands them over premultiplied.</summary>
    private static IconPixels? Pixels(nint bitmap)
    {
        Bitmap info;
        if (GetObject(bitmap, sizeof(Bitmap), &info) == 0 || info.Width <= 0 || info.Height <= 0) return null;
        var header = new BitmapInfoHeader
        {
            Size = (uint)sizeof(BitmapInfoHeader), Width = info.Width, Height = -info.Height, Planes = 1, BitCount = 32,
        };
        var pixels = new byte[info.Width * info.Height * 4];
        var dc = GetDC(0);
        try
        {
            fixed (byte* bits = pixels)
                if (GetDIBits(dc, bitmap, 0, (uint)info.Height, bits, &header, 0) == 0) return null;
        }
        finally
        {
            ReleaseDC(0, dc);
        }
        // An icon with no alpha channel at all comes back fully transparent: it is opaque instead.
        if (!pixels.Where((_, i) => i % 4 == 3).Any(a => a != 0))
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        return new IconPixels(info.Width, info.Height, pixels);
    }
}
