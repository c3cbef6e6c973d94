/*
 * Builds a complete standalone HTML comparison page from the tweak list and a pricing source. Page
 * writes the head with the embedded stylesheet, then one pill per tier, then a table, then the
 * closing notes. The table's header, feature rows and summary row all follow the tier order of
 * PlanComparison.Tiers. Small helpers turn a tier into a class name, a buy button, a table cell or
 * an inline SVG icon. Every piece of catalogue or pricing text passes through E before it is
 * written.
 */
using System.Net;
using System.Text;
using GarteVia.Core.Licensing;
using GarteVia.Core.Tweaks;
using GarteVia.Presentation.Icons;

namespace GarteVia.Presentation.Upgrade;

/// <summary>Renders the plan comparison as a web page: the three pills plus the side-by-side table.</summary>
/// <remarks>Generated, never edited by hand: the file in the repo root (PLAN-TABLE.html) is a golden
/// file, and a test fails if the two differ. Regenerate with
/// <c>$env:CT_UPDATE_GOLDEN="1"; dotnet test --filter PlanTableHtmlTests</c>.</remarks>
public static class PlanTableHtml
{
    /// <summary>
    /// The tier class names from Css (free, plus, premium) select the coloured borders and headings
    /// here. Below 760px wide, the pills stack into one column and the row icons are hidden.
    /// </summary>
    const string Style = """
:root { --bg: #0d0d14; --surface1: #13131d; --surface2: #1a1a27; --surface3: #222233; --border: rgba(255, 255, 255, 0.07);
  --border-strong: rgba(255, 255, 255, 0.14); --text: #f4f4f8; --text2: #a9a9be; --text3: #8b8ba3; --accent-text: #b79cff;
  --free: #22c55e; --free-text: #4ade80; --plus: #2dd4bf; --plus-text: #5eead4; --premium-text: #f5d0fe; --no: #fb7185; }
* { box-sizing: border-box; }
body { margin: 0; background: var(--bg); color: var(--text); font: 15px/1.5 Poppins, "Segoe UI", system-ui, sans-serif; }
main { max-width: 1040px; margin: 0 auto; padding: 40px 20px 56px; }
h1 { margin: 0 0 6px; font-size: 30px; font-weight: 700; }
.lead { margin: 0 0 28px; color: var(--text2); }
.pills { display: grid; grid-template-columns: repeat(3, 1fr); gap: 18px; margin-bottom: 32px; }
.pill { position: relative; padding: 22px 20px 20px; border-radius: 20px; background: var(--surface1); border: 2px solid var(--border-strong); }
.pill.free { border-color: var(--free); }
.pill.plus { border-color: var(--plus); }
.pill.premium { border-color: transparent; box-shadow: 0 0 32px rgba(168, 85, 247, 0.35);
  background: linear-gradient(var(--surface1), var(--surface1)) padding-box, linear-gradient(90deg, #8b5cf6, #ec4899) border-box; }
.pill h2 { margin: 0; font-size: 18px; font-weight: 600; }
.free h2 { color: var(--free-text); } .plus h2 { color: var(--plus-text); } .premium h2 { color: var(--premium-text); }
.price { margin: 6px 0 0; font-size: 34px; font-weight: 700; }
.note { margin: 0; min-height: 44px; color: var(--text3); font-size: 13px; }
.button { display: block; margin-top: 14px; padding: 10px 12px; border-radius: 10px; text-align: center; font-weight: 600; font-size: 14px;
  text-decoration: none; color: var(--text2); background: var(--surface2); border: 1px solid var(--border-strong); }
.plus .button, td.plus .button { color: var(--plus-text); border-color: var(--plus); background: rgba(45, 212, 191, 0.1); }
.premium .button, td.premium .button { color: #fff; border-color: transparent; background: linear-gradient(90deg, #7c3aed, #9333ea, #db2777); }
table { width: 100%; border-collapse: separate; border-spacing: 0; background: var(--surface1); border: 1px solid var(--border); border-radius: 16px; }
th, td { padding: 11px 14px; border-bottom: 1px solid var(--border); text-align: center; vertical-align: middle; }
thead th { position: sticky; top: 0; z-index: 1; background: var(--surface2); font-size: 16px; font-weight: 600; }
thead th:first-child { border-top-left-radius: 16px; } thead th:last-child { border-top-right-radius: 16px; }
th.free { color: var(--free-text); } th.plus { color: var(--plus-text); } th.premium { color: var(--premium-text); }
.section td { padding-top: 18px; text-align: left; color: var(--accent-text); font-size: 12px; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; }
th.label, td.label { width: 40%; text-align: left; }
.row { display: flex; align-items: center; gap: 10px; }
.row .icon { color: var(--text3); }
.yes { color: var(--accent-text); } .no { color: var(--no); }
.word { font-weight: 600; }
.summary td { vertical-align: top; text-align: left; color: var(--text2); font-size: 13px; border-bottom: 0; }
.summary td.label { color: var(--text); font-size: 15px; font-weight: 600; }
svg.icon { width: 18px; height: 18px; flex: none; vertical-align: middle; fill: none; stroke: currentColor; stroke-width: 2; stroke-linecap: round; stroke-linejoin: round; }
.honest { margin: 22px 0 8px; padding: 14px 16px; border-radius: 12px; background: rgba(59, 130, 246, 0.11); border: 1px solid rgba(59, 130, 246, 0.25); font-weight: 600; }
.small { margin: 6px 0 0; color: var(--text3); font-size: 12px; }
@media (max-width: 760px) { .pills { grid-template-columns: 1fr; } th, td { padding: 9px 8px; font-size: 13px; } .row .icon { display: none; } }
""";

    /// <summary>The whole page, ready to save.</summary>
    public static string Page(IReadOnlyList<ITweak> tweaks, Pricing pricing)
    {
        // Both arguments are checked before anything is written, so a null input produces no
        // partial page.
        ArgumentNullException.ThrowIfNull(tweaks);
        ArgumentNullException.ThrowIfNull(pricing);

        var html = new StringBuilder();
        // Each line ends with a literal \n rather than AppendLine, whose ending depends on the
        // platform, so the text stays the same wherever it is generated.
        html.Append("<!doctype html>\n<html lang=\"en-AU\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        html.Append("<title>Combo's Tweaks: compare the plans</title>\n");
        html.Append("<!-- Generated from the app's code (src/GarteVia.Presentation/Upgrade/PlanTableHtml.cs, from Licensing/PlanComparison.cs) by a test. Don't edit by hand: run the Presentation tests with CT_UPDATE_GOLDEN=1. -->\n");
        html.Append("<style>\n").Append(Style).Append("\n</style>\n</head>\n<body>\n<main>\n");

        html.Append("<h1>Compare the plans</h1>\n");
        // The lead quotes the Plus to Premium upgrade price, formatted by the same pricing object
        // as the pill prices.
        html.Append($"<p class=\"lead\">{E(pricing.Purchase)}, prices in {E(pricing.CurrencyWithTax)}. No subscription. Plus owners move to Premium for the difference ({E(pricing.Format(pricing.UpgradePrice(TweakTier.Plus, TweakTier.Premium)))}).</p>\n");

        html.Append("<div class=\"pills\">\n");
        // Each pill shows the tier's name, its tagged price, its price note and the same buy
        // button used in the summary row.
        foreach (var tier in PlanComparison.Tiers)
        {
            html.Append($"<section class=\"pill {Css(tier)}\">\n<h2>{E(TweakTiers.Display(tier))}</h2>\n");
            html.Append($"<p class=\"price\">{E(pricing.Tag(pricing.Price(tier)))}</p>\n<p class=\"note\">{E(PlanComparison.PriceNote(tier, pricing))}</p>\n");
            html.Append(Button(tier, pricing)).Append("\n</section>\n");
        }
        html.Append("</div>\n");

        // The first header cell labels the feature column, and one header cell per tier follows in
        // the same order as the pills.
        html.Append("<table>\n<thead><tr><th class=\"label\"><span class=\"small\">Plan</span></th>");
        foreach (var tier in PlanComparison.Tiers)
            html.Append($"<th class=\"{Css(tier)}\" scope=\"col\">{E(TweakTiers.Display(tier))}</th>");
        html.Append("</tr></thead>\n<tbody>\n");

        foreach (var section in PlanComparison.Sections(tweaks))
        {
            // A fixed colspan of 4 covers the label column plus one column for each of three
            // tiers.
            html.Append($"<tr class=\"section\"><td colspan=\"4\">{E(section.Title)}</td></tr>\n");
            foreach (var row in section.Rows)
            {
                // The icon markup is inserted unencoded because Icon builds it itself. The label
                // and tooltip are encoded, and the tooltip can sit inside the title attribute.
                html.Append($"<tr><td class=\"label\" title=\"{E(row.Tooltip)}\"><div class=\"row\">{Icon(row.Icon)}<span>{E(row.Label)}</span></div></td>");
                // The cells are written in the order the row holds them, so they line up under the
                // headers only if that order matches PlanComparison.Tiers.
                foreach (var cell in row.Cells)
                    html.Append("<td>").Append(Cell(cell)).Append("</td>");
                html.Append("</tr>\n");
            }
        }

        // The summary row repeats each tier's buy button under that tier's summary text.
        html.Append("<tr class=\"summary\"><td class=\"label\">Summary</td>");
        foreach (var tier in PlanComparison.Tiers)
            html.Append($"<td class=\"{Css(tier)}\">{E(PlanComparison.Summary(tweaks, tier))}{Button(tier, pricing)}</td>");
        html.Append("</tr>\n</tbody>\n</table>\n");

        // Fixed sentences also go through E, so an ampersand or quote added later is still written
        // as text.
        html.Append($"<p class=\"honest\">{E("Results vary. No guaranteed FPS or ping gains.")}</p>\n");
        html.Append($"<p class=\"small\">{E("A licence is for one person, on their own PCs, for the life of the major version you buy (every update of it). 14-day money-back guarantee, on top of your rights under the Australian Consumer Law. Full terms: EULA.txt.")}</p>\n");
        html.Append("</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// For example, TweakTier.Premium becomes "premium", which matches the .pill.premium and
    /// th.premium selectors.
    /// </summary>
    static string Css(TweakTier tier) => tier.ToString().ToLowerInvariant();

    /// <summary>
    /// Free gets a plain span instead of a link. Paid tiers link to the buy URL priced from Free,
    /// because the page does not know the reader's current plan.
    /// </summary>
    static string Button(TweakTier tier, Pricing pricing) => tier is TweakTier.Free
        ? "<span class=\"button\">No payment needed</span>"
        : $"<a class=\"button\" href=\"{E(pricing.BuyUrl(tier, TweakTier.Free).ToString())}\">Get {E(TweakTiers.Display(tier))}</a>";

    /// <summary>
    /// A cell with text shows that word instead of a check or cross. Otherwise, Included picks the
    /// check or the cross. The title gives hover text, and the hidden span keeps the word in the
    /// markup while only the icon shows.
    /// </summary>
    static string Cell(PlanCell cell) => cell.Text is { } word
        ? $"<span class=\"word\">{E(word)}</span>"
        : cell.Included
            ? "<span class=\"yes\" title=\"Included\">" + Icon("check") + "<span hidden>Included</span></span>"
            : "<span class=\"no\" title=\"Not included\">" + Icon("x") + "<span hidden>Not included</span></span>";

    static string Icon(string name)
    {
        // An unknown icon name falls back to the circle glyph. The null-forgiving operator assumes
        // that glyph exists.
        var glyph = LucideIcons.Find(name) ?? LucideIcons.Find("circle")!;
        // The optional fill path is drawn solid in the current text colour with no stroke. The
        // main path takes the svg.icon rule: outline only, 2px round stroke.
        var fill = glyph.Fill is not null ? "<path d=\"" + glyph.Fill + "\" fill=\"currentColor\" stroke=\"none\"/>" : string.Empty;
        return $"<svg class=\"icon\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"{glyph.Stroke}\"/>{fill}</svg>";
    }

    /// <summary>
    /// HtmlEncode escapes angle brackets, ampersands and quotes, so encoded text is safe to place
    /// in both element content and attribute values such as title and href.
    /// </summary>
    static string E(string text) => WebUtility.HtmlEncode(text);
}
