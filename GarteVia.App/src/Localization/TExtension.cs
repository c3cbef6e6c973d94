/*
 * A XAML markup extension that passes its text through the localization lookup when the markup is
 * loaded. The result is a plain string, so it does not change if the language changes afterwards.
 */
using System;
using System.Windows.Markup;
using GarteVia.Core.Localization;

namespace GarteVia.App.Localization;

/// <summary>
/// Returns a <see cref="string"/> directly: the translated text.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public TExtension()
    {
    }

    public TExtension(string text) => Text = text;

    /// <summary>
    /// Maps the positional XAML form, such as {T Some text}, to this property.
    /// </summary>
    [ConstructorArgument("text")]
    public string Text { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Text);
}
