using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace GarteVia.Core.Crosshair;

/// <summary>A crosshair is a stack of these drawn over one another.</summary>
public sealed record CrosshairLayer
{
	/// <summary>Size, offset and gap are in crosshair units.</summary>
	public static class Limits
	{
		public const int MaxOffset = 30;
		public const int MaxGap = 20;
		public const int MaxLength = 30;

		/// <summary>The longest a rectangle bar goes.</summary>
		public const int MaxRectangle = 40;

		/// <summary>The longest a chevron arrow goes.</summary>
		public const int MaxChevron = 20;

		/// <summary>
		/// Applies to every kind except a rectangle, which may go down to 0.
		/// </summary>
		public const int MinThickness = 1;

		/// <remarks>Thicker than that and a layer reads as an icon, not a crosshair.</remarks>
		public const int MaxThickness = 10;

		public const int MaxOutline = 3;

		public const int MaxDot = 10;

		public const int MaxCircle = 30;

		public const int MinOpacity = 10;
		public const int MaxOpacity = 100;

		public const int MaxImage = 72;

		public const int MaxTextSize = 3;
		public const int MaxText = 12;
	}

	/// <summary>The most letters a text of this letter size may hold.</summary>
	public static int MaxTextFor(int size) =>
		Math.Min(Limits.MaxText, 73 / (6 * Math.Clamp(size, 1, Limits.MaxTextSize)));

	/// <summary>
	/// The field initialisers already set these three; the constructor repeats them, so a change to
	/// one default has to be made in both places.
	/// </summary>
	public CrosshairLayer() { Gap = 3; Length = 6; Height = 6; }

	/// <summary>What it is — see <see cref="Kind"/>.</summary>
	/// <remarks>A text layer is stored as an image kind that carries text.</remarks>
	[JsonIgnore]
	public CrosshairLayerKind Kind { get => _kind == CrosshairLayerKind.Image && Text != null ? CrosshairLayerKind.Text : _kind; init => _kind = value == CrosshairLayerKind.Text ? CrosshairLayerKind.Image : value; }

	/// <summary>
	/// Holds Image for a text layer, so the file only ever sees the stored kinds and Kind tells
	/// text apart by Text being non-null.
	/// </summary>
	private readonly CrosshairLayerKind _kind;

	/// <summary>The kind as it is written to the file.</summary>
	[JsonPropertyName("kind"), EditorBrowsable(EditorBrowsableState.Never)]
	public CrosshairLayerKind StoredKind { get => _kind; init => _kind = value; }

	/// <summary>The words, for a text layer.</summary>
	public string? Text { get; init; }

	/// <summary>
	/// Carried through Clamped unchanged; no range is applied to it here.
	/// </summary>
	public CrosshairRole Role { get; init; }
	/// <summary>Which way a bar points.</summary>
	public CrosshairArm Direction { get; init; } = CrosshairArm.Bottom;

	/// <remarks>A layer can be hidden without losing its settings, so trying styles is cheap.</remarks>
	public bool Visible { get; init; } = true;
	/// <summary>In hex.</summary>
	public string Color { get; init; } = "#4ADE80";

	/// <summary>Between 10 (ghostly) and 100 (solid) percent.</summary>
	public int Opacity { get; init; } = 100;

	/// <summary>From 0 (none) to a max of 3 (thick).</summary>
	public int Outline { get; init; } = 1;

	/// <summary>Offset in crosshair units; range goes from minus 30 to plus 30.</summary>
	public int X { get; init; }
	public int Y { get; init; }

	/// <summary>Gap in crosshair units; range goes from 0 to 20.</summary>
	public int Gap { get; init; } = 3;

	/// <summary>
	/// Clamped to between 1 and MaxLengthForKind, which depends on Kind.
	/// </summary>
	public int Length { get; init; } = 6;

	public int Height { get; init; } = 6;

	/// <summary>A dot's or a circle's size, and a text's letter size.</summary>
	public int Size { get; init; } = 2;

	public int Thickness { get; init; } = 2;

	/// <summary>The id of a picture the user added, or null.</summary>
	public string? Image { get; init; }

	/// <summary>In degrees.</summary>
	public int Rotation { get; init; }

	/// <summary>The step a turnable layer other than a picture snaps to.</summary>
	public const int TurnStep = 45;

	/// <summary>
	/// A picture keeps any angle in Clamped; chevrons and text snap to TurnStep, and every other
	/// kind is set back to 0.
	/// </summary>
	public bool CanTurn => Kind is CrosshairLayerKind.Chevron or CrosshairLayerKind.Image or CrosshairLayerKind.Text;

	/// <summary>The largest length this kind may have.</summary>
	public int MaxLengthForKind => Kind switch
	{
		CrosshairLayerKind.Rectangle => Limits.MaxRectangle,
		CrosshairLayerKind.Chevron => Limits.MaxChevron,
		CrosshairLayerKind.Image => Limits.MaxImage,
		_ => Limits.MaxLength,
	};

	/// <remarks>A picture fits in a square.</remarks>
	public int MaxHeightForKind => Kind is CrosshairLayerKind.Image ? Limits.MaxImage : Limits.MaxRectangle;

	/// <remarks>A circle and a text have caps of their own; a text's letter count is capped by <see cref="MaxTextFor"/>.</remarks>
	public int MaxSizeForKind => Kind switch { CrosshairLayerKind.Circle => Limits.MaxCircle, CrosshairLayerKind.Text => Limits.MaxTextSize, _ => Limits.MaxDot };

	/// <remarks>Only a rectangle may have a thickness of zero.</remarks>
	public int MinThicknessForKind => Kind == CrosshairLayerKind.Rectangle ? 0 : Limits.MinThickness;

	/// <summary>The colour a bad one falls back to — the default's one.</summary>
	public uint Rgb => CrosshairDesign.TryParseColor(Color, out uint rgb) ? rgb : 0x4ADE80;

	/// <summary>The same layer with every number pulled back into its range.</summary>
	/// <remarks>
	/// A bad value is corrected on use instead of being refused, so the rendered crosshair is
	/// always in range even when the file holds something else.
	/// </remarks>
	public CrosshairLayer Clamped()
	{
		// An image's outline is the picture's edge.
		bool image = Kind == CrosshairLayerKind.Image, text = Kind == CrosshairLayerKind.Text;

		// Clamped first because the text's letter cap below is worked out from the clamped size,
		// not the stored one.
		int size = Math.Clamp(Size, 1, MaxSizeForKind);
		// Brings any whole number of degrees into 0 to 359, negatives too: -90 becomes 270 and 450
		// becomes 90.
		int turned = (Rotation % 360 + 360) % 360;

		// Rgb is read from this layer before the copy, so a colour that fails to parse is written
		// back as the fallback green.
		return this with
		{
			Opacity = Math.Clamp(Opacity, Limits.MinOpacity, Limits.MaxOpacity),
			Outline = image ? 0 : Math.Clamp(Outline, 0, Limits.MaxOutline),
			X = Math.Clamp(X, -Limits.MaxOffset, Limits.MaxOffset),
			Y = Math.Clamp(Y, -Limits.MaxOffset, Limits.MaxOffset),
			Gap = Math.Clamp(Gap, 0, Limits.MaxGap),
			Length = Math.Clamp(Length, 1, MaxLengthForKind),
			Height = Math.Clamp(Height, 1, MaxHeightForKind),
			Size = size,
			Thickness = Math.Clamp(Thickness, MinThicknessForKind, Limits.MaxThickness),
			Color = CrosshairDesign.FormatColor(Rgb),
			Image = image && CrosshairImageStore.IsId(Image) ? Image : null,
			Rotation = image ? turned
				// Anything else that turns snaps to the nearest step.
				: CanTurn ? (int)Math.Round((double)turned / TurnStep) * TurnStep % 360 : 0,
			Text = text ? CrosshairFont.Clean(Text, MaxTextFor(size)) : null,
		};
	}

	public override string ToString()
	{
		// Shorter than the record's own, and the same on every culture.
		var text = new DefaultInterpolatedStringHandler(
			31, 16, CultureInfo.InvariantCulture);

		// The appends must match the literal length and hole count given to the handler only as a
		// size hint; adding fields just grows the buffer.
		text.AppendFormatted(Kind);
		text.AppendLiteral(" ");
		text.AppendFormatted(Direction);
		text.AppendLiteral(" L");
		text.AppendFormatted(Length);
		text.AppendLiteral(" H");
		text.AppendFormatted(Height);
		text.AppendLiteral(" S");
		text.AppendFormatted(Size);
		text.AppendLiteral(" T");
		text.AppendFormatted(Thickness);
		text.AppendLiteral(" gap ");
		text.AppendFormatted(Gap);
		text.AppendLiteral(" at ");
		text.AppendFormatted(X);
		text.AppendLiteral(",");
		text.AppendFormatted(Y);
		text.AppendLiteral(" ");
		text.AppendFormatted(Color);
		text.AppendLiteral(" ");
		text.AppendFormatted(Opacity);
		text.AppendLiteral("% outline ");
		text.AppendFormatted(Outline);
		// Only the first eight characters of the id are shown, or fewer when it is shorter.
		text.AppendFormatted(Image is null ? string.Empty : $" image {Image[..Math.Min(8, Image.Length)]}");
		text.AppendFormatted(Rotation == 0 ? string.Empty : $" turned {Rotation}");
		text.AppendFormatted(Text is null ? string.Empty : $" text {Text}");
		text.AppendFormatted(Visible ? string.Empty : " hidden");

		return string.Create(CultureInfo.InvariantCulture, ref text);
	}
}
