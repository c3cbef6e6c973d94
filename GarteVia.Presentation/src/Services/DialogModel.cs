namespace GarteVia.Presentation.Services;

/// <summary>
/// One titled block of dialog copy. <paramref name="Technical"/> renders in monospace — reserved for raw messages, so that prose and diagnostics don't look alike.
/// </summary>
public sealed record DialogSection(string Heading, IReadOnlyList<string> Lines, bool Technical = false);

/// <summary>
/// What a themed dialog shows.
/// </summary>
/// <param name="PrimaryText">When null or empty there is no primary button; the close button still ends the dialog.</param>
/// <param name="IsDanger">Colours and centres the primary button as destructive.</param>
/// <param name="AcknowledgeText">When set, the primary is disabled until the user ticks this.</param>
/// <param name="MinimumWait">When set, the primary stays disabled until this much time has passed.</param>
/// <param name="Footer">Support links, anchored to the bottom of the window instead of inside the scrollable area. Empty when the caller needs none.</param>
/// <param name="AutoCloseAfter">When set, the dialog closes itself after this long instead of waiting for a click — for confirmations of work already done.</param>
/// <param name="TypePhrase">When set, the primary stays disabled until the user types exactly this.</param>
/// <param name="IsExtreme">Marks a permanent, unrecoverable change on top of <paramref name="IsDanger"/>'s colour, so it does not look like a reversible cleanup.</param>
/// <param name="Chips">Pill badges under the title — what the button will do, at a glance. Empty renders nothing.</param>
/// <param name="ShowsRisk">When false, suppresses the overall-risk badge this dialog derives from <paramref name="IsDanger"/> / <paramref name="IsExtreme"/> and any action chips.</param>
public sealed record DialogModel(
	string Title,
	string Intro,
	IReadOnlyList<DialogSection> Sections,
	string PrimaryText,
	string SecondaryText,
	string CloseText,
	bool IsDanger = false,
	string? AcknowledgeText = null,
	TimeSpan MinimumWait = default,
	IReadOnlyList<string>? Footer = null,
	TimeSpan AutoCloseAfter = default,
	string? TypePhrase = null,
	bool IsExtreme = false,
	IReadOnlyList<string>? Chips = null,
	bool ShowsRisk = true)
{
	/// <summary>
	/// Redeclared as init properties so callers can set these with a with-expression or
	/// initializer. Leaving one unset keeps its gate off: a null acknowledgement, zero wait, zero
	/// auto-close and null phrase each disable that check.
	/// </summary>
	public string? AcknowledgeText { get; init; } = AcknowledgeText;
	/// <summary>
	/// TimeSpan.Zero, the default, means the primary button is enabled at once.
	/// </summary>
	public TimeSpan MinimumWait { get; init; } = MinimumWait;
	/// <summary>
	/// Null and empty both render no footer.
	/// </summary>
	public IReadOnlyList<string>? Footer { get; init; } = Footer;
	/// <summary>
	/// Zero means the dialog waits for a click; any positive span closes it unasked.
	/// </summary>
	public TimeSpan AutoCloseAfter { get; init; } = AutoCloseAfter;
	/// <summary>
	/// Matched exactly, so "Delete" and "delete" differ; null turns the typing gate off.
	/// </summary>
	public string? TypePhrase { get; init; } = TypePhrase;
}

/// <summary>What came back from a dialog.</summary>
public sealed record DialogOutcome(
	DialogButton Button,
	bool Acknowledged = false,
	TimeSpan ShownFor = default,
	string? Typed = null);
