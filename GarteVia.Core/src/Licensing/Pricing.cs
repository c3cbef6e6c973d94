using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using GarteVia.Core.Tweaks;

namespace GarteVia.Core.Licensing;

/// <summary>
/// The prices the upsell displays, and the price a Plus download is sold at – from <c>pricing.json</c>, one
/// embedded file, not a number in a view.
///
/// <para>This file <b>is</b> the sales calculator: edit the prices, commit, publish. Nothing elsewhere needs touching.</para>
/// </summary>
public sealed class Pricing
{
    /// <summary>Read once, when first asked.</summary>
    public static Pricing Current { get; } = Load();

    /// <summary>
    /// The manifest name is the root namespace plus the folder path, so moving or renaming
    /// pricing.json means changing this.
    /// </summary>
    private const string ResourceName = "GarteVia.Core.Licensing.pricing.json";

    /// <summary>
    /// Parse fills every tier before the constructor runs, so the 0 fallback in Price is reached
    /// only by a Pricing built another way.
    /// </summary>
    private readonly Dictionary<TweakTier, decimal> _prices;

    private Pricing(string currency, string symbol, string tax, string purchase,
                    Dictionary<TweakTier, decimal> prices, BuyLinks links, bool placeholder)
    {
        Currency = currency;
        CurrencySymbol = symbol;
        Tax = tax;
        Purchase = purchase;
        _prices = prices;
        Links = links;
        BuyUrlIsPlaceholder = placeholder;
    }

    /// <summary>The currency the amounts below are in, in plain English: "pounds" or "euros". No symbols, not here.</summary>
    public string Currency { get; }

    /// <summary>The symbol to show beside an amount: "£" or "€".</summary>
    public string CurrencySymbol { get; }

    /// <summary>How the amounts are taxed, phrased for a label rather than a disclaimer: "including VAT", or "" when the page has nothing to say.</summary>
    public string Tax { get; }

    /// <summary>"Currency, tax" – or just the currency, when there is no tax to add.</summary>
    public string CurrencyWithTax => Tax.Length == 0 ? Currency : Currency + ", " + Tax;

    /// <summary>How a purchase is taken – the one sentence of "Secure checkout by …" the two pages share.</summary>
    public string Purchase { get; }

    /// <summary>Where each purchase is sold.</summary>
    public BuyLinks Links { get; }

    /// <summary>True while the buy links in the file are placeholders.</summary>
    public bool BuyUrlIsPlaceholder { get; }

    /// <summary>The price of a tier, in the currency said above – 0 when the file has none.</summary>
    public decimal Price(TweakTier tier) => _prices.TryGetValue(tier, out var price) ? price : 0m;

    /// <returns>What a top-up from <paramref name="from"/> to <paramref name="to"/> costs – never negative.</returns>
    public decimal UpgradePrice(TweakTier from, TweakTier to) => Math.Max(0m, Price(to) - Price(from));

    /// <summary>"£2.99" – <b>or</b> "Free". The one place a price is ever written down.</summary>
    public string Format(decimal amount) =>
        amount <= 0m ? "Free" : CurrencySymbol + amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The badge copy: a price to fit: "£2.99", "£1.99" – never a word, which would crowd the card; a free tier reads "£0".
    /// </summary>
    public string Tag(decimal amount) => amount <= 0m ? CurrencySymbol + "0" : Format(amount);

    /// <summary>Where a <b>purchase</b> goes.</summary>
    /// <remarks>
    /// Premium starts at Plus, so "go Premium without buying Plus" does not exist – asking for Premium while holding
    /// Free is a normal Premium purchase, and a move from Plus to Premium gets a link of its own. Anything else has
    /// nothing to buy.
    /// </remarks>
    public Uri BuyUrl(TweakTier plan, TweakTier from) => (plan, from) switch
    {
        (TweakTier.Plus, TweakTier.Free) => Links.Plus,
        (TweakTier.Premium, TweakTier.Free) => Links.Premium,
        (TweakTier.Premium, TweakTier.Plus) => Links.PlusToPremium,
        _ => throw new ArgumentOutOfRangeException(nameof(plan), $"Nothing to buy: {plan} from {from}.")
    };

    /// <exception cref="InvalidOperationException">The embedded file is missing.</exception>
    /// <exception cref="InvalidDataException">The embedded file is not what it must be.</exception>
    public static Pricing Load()
    {
        // Load reads the embedded file fresh each call; only Current is cached.
        using var json = typeof(Pricing).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
        return Parse(json);
    }

    /// <summary>Reads a pricing document, so a bad file fails before anything is built.</summary>
    /// <exception cref="InvalidDataException">A page would otherwise ship a price it invented.</exception>
    public static Pricing Parse(Stream json)
    {
        // Malformed JSON throws JsonException from here, not InvalidDataException.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        JsonElement links;

        // A missing name, a JSON null and an empty string are all refused alike; a non-string
        // value makes GetString throw InvalidOperationException instead.
        string Text(string name) => root.TryGetProperty(name, out var v) && v.GetString() is { Length: > 0 } s
            ? s
            : throw new InvalidDataException($"pricing.json: {name} missing.");

        // Reads the links captured below, so it is only called after buyLinks has been checked as
        // an object. Only absolute https links pass; an http link fails the file.
        Uri Link(string name) => links.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                                 && Uri.TryCreate(v.GetString(), UriKind.Absolute, out var uri)
                                 && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new InvalidDataException($"pricing.json: buyLinks.{name} must be an https link.");

        // A file this reads is one it understands, not merely parseable JSON
        if (!root.TryGetProperty("schema", out var schema) || schema.GetInt32() != 2)
            throw new InvalidDataException("pricing.json: unsupported schema.");

        // The plans ARE the tiers, by their own names. Free is read too: one number, in the file like the rest.
        if (!root.TryGetProperty("plans", out var plans)) throw new InvalidDataException("pricing.json: plans missing.");
        // A plan named twice keeps the later price, since the indexer overwrites.
        var prices = new Dictionary<TweakTier, decimal>();
        foreach (var plan in plans.EnumerateObject())
        {
            // Enum.TryParse also accepts numeric names such as "1", and matches case exactly.
            if (!Enum.TryParse<TweakTier>(plan.Name, out var tier))
                throw new InvalidDataException($"pricing.json: unknown plan {plan.Name}.");
            // A price given as a string, not a number, throws from GetDecimal rather than with the
            // file's own message.
            var p = plan.Value.GetDecimal();
            // Zero is allowed; Format then shows it as "Free" and Tag as the symbol with "0".
            if (p < 0m) throw new InvalidDataException($"pricing.json: {plan.Name} has a negative price.");
            prices[tier] = p;
        }
        // Every tier must be priced, so a new TweakTier member fails the load until the file names
        // it.
        foreach (var tier in Enum.GetValues<TweakTier>())
            if (!prices.ContainsKey(tier)) throw new InvalidDataException($"pricing.json: no price for {tier}.");

        // Optional - tax PHRASED, not a rate we compute with.
        var tax = root.TryGetProperty("tax", out var t)
            ? t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim()
                : throw new InvalidDataException("pricing.json: tax must be text.")
            : "";

        // Must run before any Link call; the local function reads links and would see an
        // unassigned element otherwise.
        if (!root.TryGetProperty("buyLinks", out links) || links.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("pricing.json: buyLinks missing.");

        // Arguments run left to right, so a missing currency is reported before a bad link. The
        // placeholder flag defaults to false when absent, and a non-boolean value throws.
        return new Pricing(Text("currency"), Text("currencySymbol"), tax, Text("purchase"), prices,
            new BuyLinks(Link("Plus"), Link("Premium"), Link("PlusToPremium")),
            root.TryGetProperty("buyUrlIsPlaceholder", out var ph) && ph.GetBoolean());
    }
}

/// <summary>Where each purchase is sold.</summary>
public sealed record BuyLinks(Uri Plus, Uri Premium, Uri PlusToPremium);
