using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;

namespace GarteVia.Presentation.Services;

/// <summary>
/// The Christmas sale: a fixed window, a fixed code and a fixed price.
/// </summary>
public static class ChristmasSale
{
/// <summary>The code the sale is bought with.</summary>
	public const string Code = "XMAS25";

/// <summary>The discount, in whole percent.</summary>
	public const int PercentOff = 25;

/// <summary>The buyer figure shown with the sale.</summary>
	public const int Buyers = 20;

/// <summary>First moment: midnight on 1 December in UTC+10.</summary>
	public static readonly DateTimeOffset Starts = new(2026, 12, 1, 0, 0, 0, TimeSpan.FromHours(10));

/// <summary>The sale ends at 23:59 on Boxing Day (+10), after which nothing is shown.</summary>
	public static readonly DateTimeOffset Ends = new(2026, 12, 26, 23, 59, 0, TimeSpan.FromHours(10));
	/// <summary>Whether the Purchase page mentions the sale at all: only on the free plan, and only while the clock says so.</summary>
	public static bool Shows(TweakTier plan, DateTimeOffset now) => plan == TweakTier.Free && now >= Starts && now < Ends;

	/// <summary>
	/// The sale price: the annual plan's list price less <see cref="PercentOff"/>, rounded to the penny.
	/// </summary>
	public static decimal Price(Pricing pricing)
	{
		ArgumentNullException.ThrowIfNull(pricing);
		var list = pricing.Price(TweakTier.Premium);
		// Only the discount is rounded, at its half-penny: a list of 39.98 gives 9.995 off,
		// rounded to 10.00, so the price is 29.98.
		return list - Math.Round(list * PercentOff / 100m, 2, MidpointRounding.AwayFromZero);
	}
}

/// <summary>
/// Whether the decorations are drawn, remembered so turning them off survives a restart.
/// </summary>
/// <remarks>
/// The choice is kept in the settings store; <see cref="Changed"/> says when it changes.
/// </remarks>
public sealed class ChristmasLookSetting
{
	private readonly SettingsStore _store;

	/// <summary>Reads the saved choice from <paramref name="store"/>.</summary>
	public ChristmasLookSetting(SettingsStore store)
	{
		ArgumentNullException.ThrowIfNull(store);
		_store = store;
		// Stored as "off", so a settings file without the flag leaves the decorations on.
		IsOn = !store.Load().ChristmasLookOff;
	}

	/// <summary>Are the decorations on.</summary>
	public bool IsOn
	{
		get;
		private set;
	}

	/// <summary>The decorations were turned on or off.</summary>
	public event EventHandler? Changed;

	/// <summary>Turn the look on or off.</summary>
	/// <remarks>
	/// Saved at once. <see cref="IsOn"/> changes first, so a failed save still changes the look for this run.
	/// </remarks>
public void Set(bool on)
	{
		// Setting the current value saves nothing and raises no event.
		if (on == IsOn)
		{
			return;
		}

		IsOn = on;
		try
		{
			// Loads again before saving so other settings written since the constructor are not
			// overwritten.
			_store.Save(_store.Load() with { ChristmasLookOff = !on });
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
		// Raised whether or not the save worked, because the look has changed for this run either
		// way.
		Changed?.Invoke(this, EventArgs.Empty);
	}
}
