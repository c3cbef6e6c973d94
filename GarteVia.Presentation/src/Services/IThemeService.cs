namespace GarteVia.Presentation.Services;

/// <summary>
/// Presentation-side theming contract; implementations own the window's resources.
/// </summary>
public interface IThemeService
{
	/// <summary>
	/// Applies the given theme, replacing whichever structural theme is currently in effect. Individual token overrides — <see cref="AppTheme.Tokens"/> — are applied on top afterwards.
	/// </summary>
	void Apply(AppTheme theme);

	/// <summary>
	/// Applies the window's motion settings. Defaulted to do nothing, so an implementation that has no motion to tune need not provide it.
	/// </summary>
	public void ApplyAnimations(AppAnimations animations)
	{
	}
}
