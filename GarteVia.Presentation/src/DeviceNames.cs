using System.Text.RegularExpressions;
using GarteVia.Core.SystemModel;

namespace GarteVia.Presentation;

/// <summary>
/// Rewrites the name Windows reports into the shape people actually say.
///
/// Windows supplies the full vendor string for both parts. It prints a processor as
/// "AMD Ryzen 7 8845HS w/ Radeon 780M Graphics" and a card as "AMD Radeon(TM) 780M Graphics" or
/// "GeForce RTX 4070 with Max-Q Design".
/// </summary>
public static partial class DeviceNames
{
    /// <summary>
    /// The name with the two trademark marks Windows spells "(R)" and "(TM)" removed. They are noise in sentence form.
    /// Only the parenthesized form is a mark: a bare "R" closes several real model names, and removing one would change
    /// what a name says rather than tidying it.
    /// </summary>
    public static string Plain(string name) =>
        string.Join(' ', (name ?? string.Empty)
            .Replace("(R)", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", " ", StringComparison.OrdinalIgnoreCase)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The card this computer is gaming on: the physical discrete GPU when there is one, otherwise the physical GPU
    /// the machine has, otherwise the first one listed.
    /// </summary>
    public static GpuInfo? GamingGpu(IReadOnlyList<GpuInfo> gpus)
    {
        // A null list throws; an empty list returns null, since every FirstOrDefault falls
        // through.
        ArgumentNullException.ThrowIfNull(gpus);
        // Discrete wins over integrated only among physical GPUs; a non-physical entry is chosen
        // only when no physical one exists.
        return gpus.FirstOrDefault(g => g.IsPhysical && g.IsDiscrete)
               ?? gpus.FirstOrDefault(g => g.IsPhysical)
               ?? gpus.FirstOrDefault();
    }

    /// <summary>
    /// The plain name without its trailing wording. When nothing would remain, the plain name is returned, because a
    /// name that ends in nothing is as wrong as one that keeps its extras.
    /// </summary>
    public static string WithoutTail(string name)
    {
        // Plain also turns a null name into an empty string, so this and Short never see null.
        var plain = Plain(name);
        // With "AMD Ryzen 7 8845HS w/ Radeon 780M Graphics", the graphics suffix goes and "AMD
        // Ryzen 7 8845HS" remains.
        var reduced = Tail().Replace(plain, string.Empty).Trim();
        return reduced.Length > 0 ? reduced : plain;
    }

    /// <summary>
    /// A deliberately short name: the generation mark, the maker, a leading "GeForce" before RTX, GTX, or MX, and the
    /// trailing wording are removed, and a closing "Laptop GPU" becomes "Laptop". When nothing would remain, the plain
    /// name is returned.
    /// </summary>
    public static string Short(string name)
    {
        var plain = Plain(name);
        // Each step anchors at the start, so order matters: the generation mark must go before the
        // maker, as in "13th Gen Intel Core i7" becoming "Core i7".
        var reduced = Generation().Replace(plain, string.Empty);
        reduced = Maker().Replace(reduced, string.Empty);
        // The lookahead leaves RTX, GTX or MX in place, so "GeForce RTX 4070" becomes "RTX 4070"
        // while a bare "GeForce" model is kept.
        reduced = GeForce().Replace(reduced, string.Empty);
        reduced = Tail().Replace(reduced, string.Empty);
        // The space in the replacement rejoins the word to the model, as in "RTX 4060 Laptop GPU"
        // becoming "RTX 4060 Laptop".
        reduced = LaptopGpu().Replace(reduced, " Laptop");
        reduced = reduced.Trim();
        return reduced.Length > 0 ? reduced : plain;
    }

    /// <summary>A generation mark such as "13th Gen" at the front of a name.</summary>
    [GeneratedRegex(@"^\d+(st|nd|rd|th) Gen\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Generation();

    /// <summary>
    /// A maker name, AMD, Intel, or NVIDIA, at the front of a name.
    /// </summary>
    [GeneratedRegex(@"^(AMD|Intel|NVIDIA)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Maker();

    /// <summary>
    /// A leading "GeForce" only when RTX, GTX or MX follows as a whole word.
    /// </summary>
    [GeneratedRegex(@"^GeForce\s+(?=(RTX|GTX|MX)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GeForce();

    /// <summary>
    /// The trailing wording: "Processor" with an optional core count and everything after it, a clock speed after
    /// "@" with an optional "CPU" before it, and a "with Radeon" or "w/ Radeon" graphics suffix.
    /// </summary>
    [GeneratedRegex(@"\s+((\d+|Six|Eight|Quad)-Core\s+)?Processor\b.*$|\s+(CPU\s+)?@.*$|\s+(with|w/)\s+Radeon.*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Tail();

    /// <summary>
    /// The vendor's spelling of a mobile GPU: the words "Laptop GPU" at the end of the name.
    /// </summary>
    [GeneratedRegex(@"\s+Laptop GPU$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LaptopGpu();
}
