using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Tests.Fakes;

/// <summary>A machine whose registry and game files live in memory, with the few reads in FakeMachine.Reads.cs or the game file reader a test gives it; every other part of it is out of reach.</summary>
public sealed partial class FakeMachine : IMachineReader, IMachineWriter, IRegistryReader, IRegistryWriter
{
    private readonly HashSet<RegistryPath> _keys = [];
    private readonly Dictionary<(RegistryPath Key, string Name), RegistryValue> _values = [];

    /// <summary>Thrown by the write of this value name, when set.</summary>
    public (string Name, Exception Error)? FailOn { get; set; }

    public RegistryValue? this[RegistryPath key, string name] => _values.GetValueOrDefault((key, name));

    public RegistryReading Read(RegistryPath key, string valueName) =>
        new(_keys.Contains(key), _values.GetValueOrDefault((key, valueName)));

    public bool KeyExists(RegistryPath key) => _keys.Contains(key);

    public IReadOnlyList<string> GetSubKeyNames(RegistryPath key) =>
        [.. _keys.Where(k => k.Root == key.Root && k.SubKey.StartsWith(key.SubKey + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k.SubKey[(key.SubKey.Length + 1)..]).Where(n => !n.Contains('\\'))];

    public IReadOnlyList<string> GetValueNames(RegistryPath key) => [.. _values.Keys.Where(v => v.Key == key).Select(v => v.Name)];

    public void CreateKey(RegistryPath key) => _keys.Add(key);

    public void SetValue(RegistryPath key, string valueName, RegistryValue value)
    {
        if (FailOn is { } fail && fail.Name == valueName)
        {
            throw fail.Error;
        }

        _keys.Add(key);
        _values[(key, valueName)] = value;
    }

    public void DeleteValue(RegistryPath key, string valueName) => _values.Remove((key, valueName));

    public bool DeleteKeyIfEmpty(RegistryPath key) =>
        GetValueNames(key).Count == 0 && GetSubKeyNames(key).Count == 0 && _keys.Remove(key);

    IRegistryReader IMachineReader.Registry => this;
    IRegistryWriter IMachineWriter.Registry => this;

    public IPowerReader Power => this;
    /// <summary>The network adapters' drivers, when a test gives them.</summary>
    public INetworkAdapterReader? Adapters { get; set; }
    public INetworkAdapterReader Network => Adapters ?? throw new NotSupportedException();
    public IDeviceReader Devices => throw new NotSupportedException();
    public IBootElementReader Boot => throw new NotSupportedException();
    public IDnsReader Dns => throw new NotSupportedException();
    /// <summary>The game files on this machine, in memory.</summary>
    public FakeGameFiles Files { get; } = new();
    public IGameFileReader GameFiles { get => field ?? Files; set; }
    public INvidiaSettingsReader Nvidia => this;
    public IDisplayReader Displays => this;
    public IScheduledTaskReader ScheduledTasks => throw new NotSupportedException();
    public ITcpSettingsReader Tcp => throw new NotSupportedException();
    public IStorageSettingsReader Storage => throw new NotSupportedException();
    public IFirewallReader Firewall => throw new NotSupportedException();

    IPowerWriter IMachineWriter.Power => throw new NotSupportedException();
    public ILiveSettings Live => throw new NotSupportedException();
    INetworkAdapterWriter IMachineWriter.Network => throw new NotSupportedException();
    IDeviceWriter IMachineWriter.Devices => throw new NotSupportedException();
    IBootElementWriter IMachineWriter.Boot => throw new NotSupportedException();
    IDnsWriter IMachineWriter.Dns => throw new NotSupportedException();
    IGameFileWriter IMachineWriter.GameFiles => Files;
    INvidiaSettingsWriter IMachineWriter.Nvidia => throw new NotSupportedException();
    IScheduledTaskWriter IMachineWriter.ScheduledTasks => throw new NotSupportedException();
    ITcpSettingsWriter IMachineWriter.Tcp => throw new NotSupportedException();
    IStorageSettingsWriter IMachineWriter.Storage => throw new NotSupportedException();
    IFirewallWriter IMachineWriter.Firewall => throw new NotSupportedException();
}
