/*
 * Reads and empties the Recycle Bin through shell32, passing a null root path so both calls cover
 * every drive. Empty judges success by querying again afterwards, not by the shell call's own
 * return value.
 */
using System.Runtime.InteropServices;
using GarteVia.Core.Actions;

namespace GarteVia.Platform.Actions;

public sealed partial class RecycleBin : IRecycleBin
{
    private const uint NoConfirmation = 0x1, NoProgressUi = 0x2, NoSound = 0x4;

    private struct QueryInfo
    {
        public uint CbSize;
        public long Size;
        public long Items;
    }

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHQueryRecycleBinW(string? rootPath, ref QueryInfo info);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHEmptyRecycleBinW(nint hwnd, string? rootPath, uint flags);

    public (long Bytes, long Items) Query()
    {
        // The shell needs cbSize set to the struct's size before the call. Any nonzero result is
        // reported as an empty bin, (0, 0).
        var info = new QueryInfo { CbSize = (uint)Marshal.SizeOf<QueryInfo>() };
        if (SHQueryRecycleBinW(null, ref info) != 0) return (0, 0);
        return (info.Size, info.Items);
    }

    public bool Empty()
    {
        // One call, all drives.
        SHEmptyRecycleBinW(0, null, NoConfirmation | NoProgressUi | NoSound);
        return Query().Items == 0;
    }
}
