using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>Which edition each tier's keys sign for.</summary>
public static class LicenceEditions
{
	/// <summary>The tier an edition's signed keys are good for: Plus for Plus, Premium for every other edition.</summary>
	public static TweakTier Tier(this LicenceEdition edition) => edition == LicenceEdition.Plus ? TweakTier.Plus : TweakTier.Premium;

	/// <summary>The edition that signs keys for <paramref name="tier"/>.</summary>
	/// <remarks>Free is never signed for, so it is not an edition but the absence of one.</remarks>
	public static LicenceEdition For(TweakTier tier) => tier switch
	{
		TweakTier.Plus => LicenceEdition.Plus,
		TweakTier.Premium => LicenceEdition.Premium,
		_ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "Free needs no licence key."),
	};

	/// <summary>Whether <paramref name="edition"/> is one this build knows.</summary>
	public static bool IsKnown(byte edition) => edition is >= 1 and <= 3;
}
