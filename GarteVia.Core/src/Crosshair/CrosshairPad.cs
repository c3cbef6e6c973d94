using System.Linq;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// Which buttons have to be held at once for the crosshair to be shown.
///
/// <para><b>It's a set.</b> A bit per button rather than an index, so a combination is checked
/// with a quick <c>&amp;</c>. <see cref="All"/> is every button that may take part in one.</para>
/// </summary>
public static class CrosshairPad
{
	/// <summary>Two buttons says deliberate, and more is how it gets out of reach.</summary>
	public const int MinButtons = 2;

	public const int MaxButtons = 3;

	/// <summary>What <see cref="Text"/> puts between the button names.</summary>
	const string Joiner = " + ";

	/// <summary>The buttons in it; a bit set already holds each one only once.</summary>
	public static int Count(PadButtons buttons) =>
		System.Numerics.BitOperations.PopCount((uint)buttons & (uint)All);

	/// <remarks>Only known buttons, and between two and three of them.</remarks>
	public static bool IsUsable(PadButtons buttons) =>
		((uint)buttons & ~(uint)All) == 0 && Count(buttons) is >= MinButtons and <= MaxButtons;

	/// <summary>The combination as the user reads it, such as "View + Menu".</summary>
	public static string Text(PadButtons buttons) =>
		string.Join(Joiner, Names
			.Where(n => buttons.HasFlag(n.Button) && n.Button != PadButtons.None)
			.Select(n => n.Name));

	/// <summary>Reads what <see cref="Text"/> writes; null when a name is unknown or the combination isn't usable.</summary>
	public static PadButtons? Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}

		var buttons = PadButtons.None;

		// Splitting on '+' means no button name may contain a plus sign.
		foreach (string part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			// Runs of spaces inside a name count as one.
			string name = string.Join(' ', part.Split(' ', StringSplitOptions.RemoveEmptyEntries));

			// A default tuple has Button None and a null name, so no match shows up as None below.
			var match = Names.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

			// Any unknown name rejects the whole text rather than being skipped.
			if (match.Button == PadButtons.None)
			{
				return null;
			}

			// Or-ing means a name given twice counts once, so "A + A" holds one button and fails
			// the two-button minimum.
			buttons |= match.Button;
		}

		// Parse and Text use the same names, so Parse(Text(x)) gives back x for every usable x.
		return IsUsable(buttons) ? buttons : null;
	}

	/// <summary>Whether every button of the combination is among those pressed now.</summary>
	public static bool Held(PadButtons combination, PadButtons now) =>
		combination != PadButtons.None && (now & combination) == combination;

	/// <summary>
	/// Order here is the order Text lists buttons in, whatever order the user typed them.
	/// </summary>
	static readonly (PadButtons Button, string Name)[] Names =
	{
		(PadButtons.View, "View"),
		(PadButtons.Menu, "Menu"),
		(PadButtons.LB, "LB"),
		(PadButtons.RB, "RB"),
		(PadButtons.LT, "LT"),
		(PadButtons.RT, "RT"),
		(PadButtons.A, "A"),
		(PadButtons.B, "B"),
		(PadButtons.X, "X"),
		(PadButtons.Y, "Y"),
		(PadButtons.DpadUp, "D-pad up"),
		(PadButtons.DpadDown, "D-pad down"),
		(PadButtons.DpadLeft, "D-pad left"),
		(PadButtons.DpadRight, "D-pad right"),
		(PadButtons.LeftStick, "Left stick"),
		(PadButtons.RightStick, "Right stick"),
	};

	/// <summary>Every button that has a name.</summary>
	public static PadButtons All { get; } = Names.Aggregate(PadButtons.None, (all, n) => all | n.Button);
}
