using System.Runtime.InteropServices;
using GarteVia.Core.Games;
using GarteVia.Core.Machine;
using GarteVia.Core.Monitoring;

namespace GarteVia.Platform.Processes;

/// <summary>
/// Watches which program is in front, every two seconds, and names it while it is a known game
/// or one of the games <see cref="GameLibrary"/> finds on <paramref name="library"/>.
/// Only looks: no hook, nothing injected into the game.
/// </summary>
public sealed partial class GameActivityMonitor(IMachineReader? library = null) : IGameActivity, IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    /// <summary>QUNS_ACCEPTS_NOTIFICATIONS and QUNS_QUIET_TIME: nothing has the screen to itself.</summary>
    private const int AcceptsNotifications = 5, QuietTime = 6;

    private Timer? _timer;
    private string? _game;
    private string? _front;
    private IReadOnlySet<string> _installed = new HashSet<string>();

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out int processId);

    [LibraryImport("shell32.dll")]
    private static partial int SHQueryUserNotificationState(out int state);

    public string? RunningGame => _game;

    public event EventHandler? Changed;

    public void Start() => _timer ??= new Timer(_ => Check(), null, TimeSpan.Zero, Every);

    private void Check()
    {
        var game = ForegroundGame(Installed);
        if (string.Equals(game, _game, StringComparison.OrdinalIgnoreCase)) return;
        _game = game;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether <paramref name="exe"/> is a program of a game installed on this PC.</summary>
    private bool Installed(string exe)
    {
        // The library is read again whenever another program is in front, so a game installed meanwhile is found.
        if (library is not null && !string.Equals(exe, _front, StringComparison.OrdinalIgnoreCase))
        {
            _installed = GameLibrary.Find(library).SelectMany(g => g.Programs)
                .Select(p => GamePrograms.Canonical(DrsTarget.FileNameOf(p))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _front = exe;
        }
        return _installed.Contains(exe);
    }

    /// <summary>The canonical exe of the game in front, or null when what is in front isn't one.</summary>
    private static string? ForegroundGame(Func<string, bool>? installed = null)
    {
        var window = GetForegroundWindow();
        if (window == 0) return null;
        GetWindowThreadProcessId(window, out var processId);
        return ProcessImage.PathOf(processId) is { } path
               && GamePrograms.Canonical(Path.GetFileName(path)) is var exe && (GamePrograms.Known.Contains(exe) || installed?.Invoke(exe) == true)
            ? exe
            : null;
    }

    /// <summary>
    /// Whether something could be shown now without getting in the way: no full-screen program,
    /// presentation or game has the screen, and the desktop isn't locked.
    /// </summary>
    public static bool ScreenIsFree() =>
        SHQueryUserNotificationState(out var state) == 0
        && state is AcceptsNotifications or QuietTime
        && ForegroundGame() is null;

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
