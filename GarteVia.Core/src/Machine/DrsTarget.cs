namespace GarteVia.Core.Machine;

/// <summary>
/// Where a driver setting is being read against or written to in NVIDIA's DRS
/// database: the global base profile (<see cref="Program"/> is <see langword="null"/>)
/// or one application's own profile, keyed by its executable name.
/// </summary>
public sealed record DrsTarget(string? Program)
{
    /// <summary>The global profile — a machine-wide setting rather than one program.</summary>
    public static DrsTarget Global { get; } = new(Program: null);

    /// <summary>True for the global profile. Equivalent to <c>Program == null</c>, named for call sites that read better that way.</summary>
    public bool IsGlobal => Program is null;

    /// <summary>
    /// True once someone has EXPLICITLY set this value in this exact profile.
    /// </summary>
    public bool OwnProfile { get; init; }

    /// <summary>A name for this target that a person can act on: the program's file name for an application profile, <c>Global</c> for the base profile.</summary>
    public string DisplayName => Program is not null ? FileNameOf(Program) : "Global";

    /// <summary>
    /// The file name of <paramref name="program"/> — everything after the last
    /// path separator, whichever convention the path uses.
    /// </summary>
    public static string FileNameOf(string program)
    {
        // Fails fast on null rather than letting the search below throw a less specific exception.
        ArgumentNullException.ThrowIfNull(program);

        // Both separators are checked so Windows and forward-slash paths give the same file name;
        // a trailing separator yields an empty name.
        var separator = program.LastIndexOfAny(['\\', '/']);
        // With no separator the whole string is already the file name and comes back unchanged.
        return separator >= 0 ? program[(separator + 1)..] : program;
    }
}
