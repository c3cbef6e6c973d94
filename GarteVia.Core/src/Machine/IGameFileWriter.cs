using GarteVia.Core.Abstractions;

namespace GarteVia.Core.Machine;

/// <summary>Writes games' settings files.</summary>
public interface IGameFileWriter
{
    void WriteAllBytesAtomic(WinPath file, byte[] content);
    void Delete(WinPath file);
}
