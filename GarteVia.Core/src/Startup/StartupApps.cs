using System.Collections.Immutable;
using GarteVia.Core.Abstractions;
using GarteVia.Core.Machine;

namespace GarteVia.Core.Startup;

/// <summary>
/// The programs that start when you sign in, read from the Run keys and the Startup folders, with
/// the on/off state Task Manager keeps for each under Explorer\StartupApproved.
/// </summary>
public static class StartupApps
{
    private const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";
    private const string Approved = CurrentVersion + @"\Explorer\StartupApproved";

    /// <summary>The per-user Run key.</summary>
    public static RegistryPath UserRun { get; } = RegistryPath.Parse(@"HKCU\" + CurrentVersion + @"\Run", RegistryViewKind.Native64);

    /// <summary>Where Task Manager records the user's and the machine's Startup folder entries.</summary>
    public static RegistryPath UserApprovedFolder { get; } = RegistryPath.Parse(@"HKCU\" + Approved + @"\StartupFolder", RegistryViewKind.Native64);
    public static RegistryPath MachineApprovedFolder { get; } = RegistryPath.Parse(@"HKLM\" + Approved + @"\StartupFolder", RegistryViewKind.Native64);

    /// <summary>
    /// Each Run key with its scope and the StartupApproved key that records its entries; the
    /// 32-bit Run key of the machine is recorded under Run32.
    /// </summary>
    private static readonly (StartupScope Scope, RegistryPath Run, RegistryPath Approval)[] RunKeys =
    [
        (StartupScope.ThisUser, UserRun, RegistryPath.Parse(@"HKCU\" + Approved + @"\Run", RegistryViewKind.Native64)),
        (StartupScope.AllUsers, RegistryPath.Parse(@"HKLM\" + CurrentVersion + @"\Run", RegistryViewKind.Native64),
            RegistryPath.Parse(@"HKLM\" + Approved + @"\Run", RegistryViewKind.Native64)),
        (StartupScope.AllUsers, RegistryPath.Parse(@"HKLM\" + CurrentVersion + @"\Run", RegistryViewKind.Wow6432),
            RegistryPath.Parse(@"HKLM\" + Approved + @"\Run32", RegistryViewKind.Native64)),
    ];

    /// <summary>Every key a startup switch may write to.</summary>
    public static IReadOnlyList<RegistryPath> ApprovalKeys { get; } =
        [.. RunKeys.Select(k => k.Approval), UserApprovedFolder, MachineApprovedFolder];

    private const string StartupFolder = @"Microsoft\Windows\Start Menu\Programs\Startup";

    /// <summary>
    /// Every startup program, Run keys first, then the Startup folders. When the app runs as
    /// another account than the one signed in, that account's own entries would be the wrong
    /// ones, so only the machine's entries are listed.
    /// </summary>
    public static IReadOnlyList<StartupItem> List(IMachineReader machine, IStartupFiles files, IKnownFolders folders, bool userMismatch)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(folders);
        var items = new List<StartupItem>();
        foreach (var (scope, run, approval) in RunKeys.Where(k => !userMismatch || k.Scope == StartupScope.AllUsers))
        {
            // The unnamed default value isn't a startup entry, and only text values are commands.
            foreach (var name in machine.Registry.GetValueNames(run).Where(n => n.Length > 0))
            {
                var command = machine.Registry.Read(run, name).Value switch
                {
                    RegistryValue.Str s => s.Value,
                    RegistryValue.ExpandStr s => s.Value,
                    _ => null,
                };
                if (command is not null)
                    items.Add(Item(machine, files, name, scope, run.ToString(), approval, name, command));
            }
        }

        var user = userMismatch ? null : folders.InteractiveUser?.RoamingAppData.Append(StartupFolder);
        foreach (var (scope, folder, approval) in new (StartupScope, WinPath?, RegistryPath)[]
        {
            (StartupScope.ThisUser, user, UserApprovedFolder),
            (StartupScope.AllUsers, folders.ProgramData.Append(StartupFolder), MachineApprovedFolder),
        })
        {
            if (folder is not { } path)
                continue;
            // Windows records a Startup folder entry by its file name; desktop.ini isn't one.
            foreach (var file in files.ListStartupFolder(path).Where(f => !f.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                items.Add(Item(machine, files, Path.GetFileNameWithoutExtension(file), scope, path.Value, approval, file, path.Append(file).Value));
        }
        return items;
    }

    private static StartupItem Item(IMachineReader machine, IStartupFiles files, string name, StartupScope scope,
        string source, RegistryPath approval, string value, string command) =>
        new(name, scope, source, approval, value, StateOf(machine.Registry.Read(approval, value).Value),
            files.Publisher(command) ?? string.Empty,
            // Windows Security's tray icon and helpers that a driver installs from the driver
            // store are kept running.
            name.Equals("SecurityHealth", StringComparison.OrdinalIgnoreCase)
                || command.Contains(@"\DriverStore\", StringComparison.OrdinalIgnoreCase),
            command);

    /// <summary>
    /// No record means on; Task Manager writes an even first byte for on and an odd one for off.
    /// Anything else can't be read.
    /// </summary>
    private static StartupState StateOf(RegistryValue? value) => value switch
    {
        null => StartupState.Enabled,
        RegistryValue.Bin { Bytes.Length: > 0 } bin => (bin.Bytes[0] & 1) == 0 ? StartupState.Enabled : StartupState.Disabled,
        _ => StartupState.Unknown,
    };

    /// <summary>
    /// The 12-byte record Task Manager writes: 2 for on; 3 for off, followed by when it was turned
    /// off as a Windows file time.
    /// </summary>
    public static RegistryValue.Bin Approval(bool enable, long at)
    {
        var bytes = new byte[12];
        bytes[0] = enable ? (byte)2 : (byte)3;
        if (!enable)
            BitConverter.TryWriteBytes(bytes.AsSpan(4), at);
        return new RegistryValue.Bin(ImmutableArray.Create(bytes));
    }
}
