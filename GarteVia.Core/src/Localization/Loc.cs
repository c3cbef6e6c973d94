using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace GarteVia.Core.Localization;

/// <summary>An interface language.</summary>
public sealed record AppLanguage(string Code, string NativeName, string EnglishName)
{
	/// <summary>The language's own name, which is what the settings list shows: the same list in whatever is selected.</summary>
	public override string ToString() => NativeName;
}

/// <summary>Which interface languages there are, and which the system picks between.</summary>
public static class AppLanguages
{
	/// <summary>The interface's own language: the one its words were written in, so what is found in the source is what shows.</summary>
	public static AppLanguage English { get; } = new("en", "English", "English");

	/// <summary>Spanish, here as <c>es</c>.</summary>
	public static AppLanguage Spanish { get; } = new("es", "Español", "Spanish");

	/// <summary>Portuguese (Brazil), here as <c>pt-BR</c>.</summary>
	public static AppLanguage PortugueseBrazil { get; } = new("pt-BR", "Português (Brasil)", "Portuguese (Brazil)");
	/// <summary>German.</summary>
	public static AppLanguage German { get; } = new("de", "Deutsch", "German");

	/// <summary>French.</summary>
	public static AppLanguage French { get; } = new("fr", "Français", "French");

	/// <summary>Polish.</summary>
	public static AppLanguage Polish { get; } = new("pl", "Polski", "Polish");

	/// <summary>Russian.</summary>
	public static AppLanguage Russian { get; } = new("ru", "Русский", "Russian");

	/// <summary>Chinese (Simplified), here as <c>zh-Hans</c>: the script subtag separating it from the traditional one.</summary>
	public static AppLanguage ChineseSimplified { get; } = new("zh-Hans", "简体中文", "Chinese (Simplified)");

	/// <summary>Pseudo-language for developers only: every shown string is wrapped in ⟦brackets⟧, so hardcoded (untranslated) strings stand out at a glance.</summary>
	public static AppLanguage Pseudo { get; } = new("qps", "⟦Pseudo⟧", "Pseudo (marked texts in brackets)");

	/// <summary>Every language there is, in the order the settings list offers them. One language more needs both its resource and a row in this list.</summary>
	public static IReadOnlyList<AppLanguage> All { get; } = [English, Spanish, PortugueseBrazil, German, French, Polish, Russian, ChineseSimplified];

	/// <summary>The ones this build can show, in <see cref="All"/>'s order.</summary>
	public static IReadOnlyList<AppLanguage> Offered { get; } = [English, Spanish, PortugueseBrazil, German, French, Polish, Russian, ChineseSimplified];

	/// <summary>The language with that code, case ignored, the pseudo one included; none where there is no such language.</summary>
	public static AppLanguage Find(string code) => All.Append(Pseudo).FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
	/// <summary>The interface language Windows settled on: the first offered language along <paramref name="display"/>'s own chain, e.g. zh-Hans-CN to zh-Hans to zh, then an offered language of the same primary language (Chinese excepted), else English.</summary>
	public static AppLanguage ForWindows(CultureInfo display, IReadOnlyList<AppLanguage> offered)
	{
		ArgumentNullException.ThrowIfNull(display);
		ArgumentNullException.ThrowIfNull(offered);
		// Walks the parent chain until the invariant culture, whose name is empty, so a full tag
		// is tried before its shorter forms.
		for (var culture = display; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
		{
			// Codes compare case-insensitively, so "zh-hans" and "zh-Hans" both match.
			if (offered.FirstOrDefault(l => l.Code.Equals(culture.Name, StringComparison.OrdinalIgnoreCase)) is { } exact)
				return exact;
		}
		// Only reached when no name along the chain is offered exactly.
		var language = display.TwoLetterISOLanguageName;
		// Chinese is left out so a display language of another Chinese script is never given
		// zh-Hans just for sharing "zh"; English is left out so the fallback stays the last step.
		if (language != "zh" && offered.FirstOrDefault(l => l != English && l.Code.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase)) is { } sameLanguage)
			return sameLanguage;
		return English;
	}
}

/// <summary>
/// The source strings shown to the person, translated into the chosen language when that language's pack has the
/// string, and shown as themselves when it does not.
/// </summary>
/// <remarks>
/// A count is chosen at the call, <see cref="T(long, LocText, LocText)"/>, and a format takes the value rather than a word.
/// </remarks>
public static class Loc
{
	// The interface in English to start with, until a language is chosen.
	private static Translations current = Translations.English;

	/// <summary>Cached per language: each is the language's culture with the month abbreviations' trailing stops removed (<see cref="DateCulture"/>).</summary>
	private static readonly ConcurrentDictionary<string, CultureInfo> DateCultures = [];

	/// <summary>The language the interface currently shows.</summary>
	public static AppLanguage Language => current.Language;

	/// <summary>Shows the interface in <paramref name="language"/>: its pack's words where it has them, its own where it does not.</summary>
	public static void Use(AppLanguage language) => current = Translations.For(language);

	/// <summary>
	/// How a local date and time are said: invariant for English and the pseudo language, else the current
	/// language's own culture with the trailing stops taken off its abbreviated month names.
	/// </summary>
	public static CultureInfo DateCulture => current.Language == AppLanguages.English || current.Language == AppLanguages.Pseudo
		? CultureInfo.InvariantCulture
		: DateCultures.GetOrAdd(current.Language.Code, ShortMonthsWithoutStop);

	private static CultureInfo ShortMonthsWithoutStop(string code)
	{
		// Cultures from GetCultureInfo are read-only, so a clone is needed before the month names
		// can be changed.
		var culture = (CultureInfo)CultureInfo.GetCultureInfo(code).Clone();
		var format = culture.DateTimeFormat;
		// Both name sets are trimmed, so a month read in the genitive drops its stop as well.
		format.AbbreviatedMonthNames = format.AbbreviatedMonthNames.Select(m => m.TrimEnd('.')).ToArray();
		format.AbbreviatedMonthGenitiveNames = format.AbbreviatedMonthGenitiveNames.Select(m => m.TrimEnd('.')).ToArray();
		// Returned read-only because one instance is cached and shared for every later caller.
		return CultureInfo.ReadOnly(culture);
	}

	/// <summary>The line a source string stands for in the current language: its pack's entry where the pack has it, itself where it does not.</summary>
	public static string T(string english) => current.T(english);

	/// <summary>The line an interpolated English string stands for in the current language: the pack's entry with the values at its slots, or, where the pack has no such entry, the English line built the same way.</summary>
	public static string T(LocText text) => current.T(text);

	/// <summary>The line a countable English phrase stands for in the current language, where the pack says how each count reads there.</summary>
	/// <param name="one">What to say for a count of one.</param>
	public static string T(long count, LocText one, LocText other) => current.T(count, one, other);
}

/// <summary>The <c>"text".T()</c> form of <see cref="Loc.T(string)"/>.</summary>
public static class LocExtensions
{
	/// <summary>The line a source string stands for in the current language (<see cref="Loc.T(string)"/>).</summary>
	public static string T(this string english) => Loc.T(english);
}

/// <summary>An interpolated string's parts gathered into a key in the <c>{0}</c> placeholder form, and the values for its slots.</summary>
[InterpolatedStringHandler]
public ref struct LocText(int literalLength, int formattedCount)
{
	/// <summary>
	/// Starts with room for the literal text plus about four characters per slot, e.g. "{0}" or
	/// "{1:N0}".
	/// </summary>
	private readonly StringBuilder _key = new(literalLength + formattedCount * 4);
	/// <summary>
	/// A string with no holes shares one empty array rather than allocating.
	/// </summary>
	private readonly object?[] _values = formattedCount == 0 ? [] : new object?[formattedCount];
	private int _count;

	/// <summary>The English line in the <c>{0},{1:N0}</c> encoding.</summary>
	public readonly string Key => _key.ToString();

	/// <summary>The converted arguments, in the order their placeholders appear.</summary>
	public readonly object?[] Values => _values;

	/// <summary>Copies the constant part across, escaping a <c>{</c> or a <c>}</c> in it so the English line survives an argument list as literal text.</summary>
	public readonly void AppendLiteral(string value) => _key.Append(value.Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal));
	/// <summary>A value with no format or alignment: <c>{0}</c>.</summary>
	public void AppendFormatted<TValue>(TValue value) => AppendFormatted(value, 0, null);
	/// <summary>A value with its format string (<c>{0:X8}</c>, <c>{1:N0}</c>).</summary>
	public void AppendFormatted<TValue>(TValue value, string? format) => AppendFormatted(value, 0, format);
	/// <summary>A value with its alignment (<c>{0,5}</c>) and no format.</summary>
	public void AppendFormatted<TValue>(TValue value, int alignment) => AppendFormatted(value, alignment, null);
	/// <summary>A value with both its alignment and its format string.</summary>
	public void AppendFormatted<TValue>(TValue value, int alignment, string? format)
	{
		// The slot numbers and alignments are written invariantly, so the key is the same in every culture.
		_key.Append('{').Append(_count.ToString(CultureInfo.InvariantCulture));
		// An alignment of zero is the same as none, so it is left out and the key matches the
		// plain form.
		if (alignment != 0)
			_key.Append(',').Append(alignment.ToString(CultureInfo.InvariantCulture));
		if (format != null)
			_key.Append(':').Append(format);
		_key.Append('}');
		// The count only grows here, so slot numbers follow the order the values appear in the
		// string.
		_values[_count++] = value;
	}
}

/// <summary>One language's translations, in memory as-is rather than layered over the built-in.</summary>
public sealed class Translations
{
	/// <summary>Separates a countable phrase's forms in a pack entry, in the order of the language's plural rule (<see cref="PluralForm"/>).</summary>
	public const char PluralSeparator = '|';

	/// <summary>This language's phrases, keyed by the English source strings.</summary>
	private readonly FrozenDictionary<string, string> _table;
	/// <summary>When true, every line is the English wrapped in ⟦brackets⟧, so untranslated (hardcoded) strings stand out — see <see cref="Loc.Language"/>.</summary>
	private readonly bool _pseudo;

	/// <summary>Wraps a text in ⟦brackets⟧; an empty one stays empty.</summary>
	private static string Bracket(string text) => text.Length == 0 ? text : "⟦" + text + "⟧";

	/// <summary>The language these are the translations of, as an application localises to it (<see cref="Loc.Language"/>).</summary>
	public AppLanguage Language { get; }
	/// <summary>This language's own phrases, keyed by the source strings: the same shape <see cref="For"/> reads and the embedded resource holds.</summary>
	public IReadOnlyDictionary<string, string> Table => _table;

	/// <summary>A set of a language's own phrases (<see cref="For"/> reads them out of this package's embedded resource).</summary>
	public Translations(AppLanguage language, IReadOnlyDictionary<string, string> table)
	{
		ArgumentNullException.ThrowIfNull(language);
		ArgumentNullException.ThrowIfNull(table);
		Language = language;
		// Ordinal comparison, so a key must match the English source exactly, case included.
		_table = table.ToFrozenDictionary(StringComparer.Ordinal);
		// Pseudo is told apart by instance, so only AppLanguages.Pseudo turns bracketing on.
		_pseudo = language == AppLanguages.Pseudo;
	}

	/// <summary>The built-in English strings: an empty table, so every line is its own English.</summary>
	public static Translations English { get; } = new(AppLanguages.English, new Dictionary<string, string>());

	/// <summary>The translations for <paramref name="language"/>: the built-in English, else a set drawn from its language's embedded resource, <c>GarteVia.Core.Localization.{code}.json</c>, read as <c>{English text → translation}</c> pairs.</summary>
	public static Translations For(AppLanguage language)
	{
		ArgumentNullException.ThrowIfNull(language);
		// English never reads a resource, since its empty table already makes every line its own
		// English.
		return language == AppLanguages.English ? English : new Translations(language, Load(language.Code));
	}

	/// <summary>A language's table from the build's embedded resource; empty where there is none.</summary>
	public static IReadOnlyDictionary<string, string> Load(string code)
	{
		// The resource name is built from the code as it stands, so "pt-BR" needs a resource named
		// with that exact case.
		using var stream = typeof(Translations).Assembly.GetManifestResourceStream("GarteVia.Core.Localization." + code + ".json");
		// A missing resource and a JSON null both give an empty table, so the language then shows
		// as English.
		return stream is null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
	}

	/// <summary>The line a source string stands for in this language, or the text itself where the pack has no entry for it.</summary>
	/// <remarks>A present-but-empty entry falls back to the text too.</remarks>
	public string T(string english)
	{
		ArgumentNullException.ThrowIfNull(english);
		// In pseudo mode the table is never consulted; otherwise an empty entry counts as missing.
		return !_pseudo ? _table.TryGetValue(english, out var text) && text.Length > 0 ? text : english : Bracket(english);
	}

	/// <summary>The line an interpolated English string stands for in this language: the entry keyed by its encoding where the pack has one, else the English line itself, the values taken at their placeholders in the order they appeared.</summary>
	public string T(LocText text)
	{
		// The key is read once; each read builds a fresh string from the builder.
		var key = text.Key;
		var values = text.Values;
		// An entry that does not format with the values falls back to the English line.
		if (!_pseudo && _table.TryGetValue(key, out var phrase) && phrase.Length > 0)
		{
			// Values are formatted in the current thread culture, not the chosen language, so
			// numbers follow the machine's settings.
			try { return string.Format(CultureInfo.CurrentCulture, phrase, values); }
			catch (FormatException) { }
		}
		// An entry whose slots do not fit the values reaches this line too, after the caught
		// FormatException.
		return _pseudo ? Bracket(string.Format(CultureInfo.CurrentCulture, key, values)) : string.Format(CultureInfo.CurrentCulture, key, values);
	}

	/// <summary>The line a countable English phrase stands for in this language, where the pack says how each count reads there.</summary>
	/// <param name="one">What to say for a count of one.</param>
	public string T(long count, LocText one, LocText other)
	{
		// The lookup key joins both English forms, e.g. "{0} file|{0} files".
		var key = one.Key + PluralSeparator + other.Key;
		if (_pseudo)
			return Bracket(string.Format(CultureInfo.CurrentCulture, count == 1 ? one.Key : other.Key, count == 1 ? one.Values : other.Values));
		if (_table.TryGetValue(key, out var phrase) && phrase.Length > 0)
		{
			// An entry may hold fewer forms than the rule counts; the index is clamped to the last
			// form given.
			var forms = phrase.Split(PluralSeparator);
			// Every translated form takes the plural phrase's values, so a form may use only the
			// slots the plural English has.
			try { return string.Format(CultureInfo.CurrentCulture, forms[Math.Min(PluralForm(Language.Code, count), forms.Length - 1)], other.Values); }
			catch (FormatException) { }
		}
		// With no usable entry, English's own rule picks the form, and each form is still looked
		// up as a phrase of its own.
		return count == 1 ? T(one) : T(other);
	}

	/// <summary>The index of <paramref name="count"/>'s form under the language's plural rule: three forms for <c>ru</c> and <c>pl</c>, one for <c>zh-Hans</c>, and singular and plural for every other language, <c>fr</c> counting zero as singular.</summary>
	public static int PluralForm(string code, long count) => code switch
	{
		"ru" => Math.Abs(count) % 10 == 1 && Math.Abs(count) % 100 != 11 ? 0 : Math.Abs(count) % 10 is >= 2 and <= 4 && Math.Abs(count) % 100 is < 12 or > 14 ? 1 : 2,
		"zh-Hans" => 0,
		"fr" => Math.Abs(count) > 1 ? 1 : 0,
		"pl" => Math.Abs(count) == 1 ? 0 : Math.Abs(count) % 10 is >= 2 and <= 4 && Math.Abs(count) % 100 is < 12 or > 14 ? 1 : 2,
		_ => Math.Abs(count) == 1 ? 0 : 1,
	};
}
