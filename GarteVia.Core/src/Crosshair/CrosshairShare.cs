using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarteVia.Core.Localization;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// A crosshair written down so it can travel: a code a person can paste into a message, or a
/// file two people can pass between themselves. This module only shapes those two forms and
/// reads them back, safely, with a limit on every question it asks. It changes nothing on
/// disk: where a code comes from and where an imported crosshair goes are the caller's.
/// The same crosshair always writes to the same code, so a code can be compared by eye.
/// </summary>
public static class CrosshairShare
{
    /// <summary>A code starts with this, then the part people are meant to copy.</summary>
    public const string CodePrefix = "CTC1-";

    /// <summary>
    /// The longest code the app will look at (64,000 letters). A code is a few kilobytes
    /// at most, so anything longer is refused before it's unpacked.
    /// </summary>
    public const int MaxCodeLength = 64_000;

    /// <summary>The most a code can carry in pictures (24 KB), stored as PNG.</summary>
    public const int MaxCodeImageBytes = 24 * 1024;

    /// <summary>
    /// The most the JSON inside a code may be when unpacked (a megabyte), which stops a
    /// crosshair being expanded big enough to crash the game.
    /// </summary>
    public const int MaxJsonBytes = 1024 * 1024;

    /// <summary>The largest file the app will look at (8 MB).</summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;

    /// <summary>The most crosshairs a single exported file may count.</summary>
    public const int MaxFileCrosshairs = 200;

    /// <summary>The most pictures a single code or file may carry.</summary>
    public const int MaxImages = 64;

    /// <summary>The most bytes a single picture, once it's back as PNG, may run to (half a megabyte).</summary>
    public const int MaxImageBytes = 512 * 1024;

    /// <summary>Marks a file as one of ours.</summary>
    public const string FileFormat = "gartevia-crosshairs";

    /// <summary>The extension a crosshair file is saved under.</summary>
    public const string FileExtension = "ctcrosshair";

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    // The settings every new layer is built with (CrosshairLayer's defaults, by reading), so a
    // code can leave out anything that's still on its way there.
    static readonly JsonObject NewLayer = (JsonObject)JsonSerializer.SerializeToNode(new CrosshairLayer(), Options)!;

    /// <summary>
    /// A short text form of a crosshair: the crosshair's name and its design, packed for
    /// pasting. The same settings always give the same code.
    /// </summary>
    /// <param name="name">The name to go with it.</param>
    /// <param name="design">The crosshair the code should carry.</param>
    /// <param name="png">The PNG of the picture stored under a name, or null when there's none saved.</param>
    /// <param name="error">
    /// Why it couldn't be made (too large pictures), for the message box to show.
    /// </param>
    /// <returns>The code, or null when it could not be made.</returns>
    public static string? ToCode(string name, CrosshairDesign design, Func<string, byte[]?> png, out string? error)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(png);

        var images = Pictures(design, png);
        // Lengths are summed as long so many large pictures can't overflow int and slip under the
        // cap.
        if (images.Values.Sum(b => (long)b.Length) > MaxCodeImageBytes)
        {
            // Small enough to check before dressing up the body, which the image bytes dominate.
            error = Loc.T("This crosshair's picture is too big for a code. Use Export to share it as a file.");
            return null;
        }

        // Short keys "n", "d" and "i" keep the packed code small; ReadCode reads these same keys.
        var body = new JsonObject { ["n"] = CleanName(name), ["d"] = DesignNode(design, compact: true) };
        if (images.Count > 0)
        {
            body["i"] = ImagesNode(images);
        }
        error = null;

        var json = Encoding.UTF8.GetBytes(body.ToJsonString());
        using var packed = new MemoryStream();
        // The deflate stream has to be disposed before packed is read, or its last block is never
        // flushed; leaveOpen keeps packed usable after that.
        using (var deflate = new DeflateStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            deflate.Write(json);
        }
        // URL-safe base64 with padding dropped keeps the code free of '+', '/' and '=', which chat
        // and web fields can mangle; Unpack reverses exactly these three steps.
        return CodePrefix + Convert.ToBase64String(packed.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Reads a code back into the crosshair it carries: its settings must read back, and any
    /// picture in it must come out the other side under a safe name.
    /// </summary>
    /// <param name="code">The code, as pasted.</param>
    /// <param name="keepImage">
    /// Keeps a picture the code carried, as PNG, and answers its name to write into the
    /// crosshair's layer (<see cref="CrosshairImageImport.Id"/> is the name to write), or why it
    /// could not.
    /// </param>
    /// <param name="error">Why it's not usable, for the message box to show.</param>
    /// <returns>The crosshair, or null when the code is not usable.</returns>
    public static SharedCrosshair? ReadCode(
        string? code,
        Func<byte[], CrosshairImageImport> keepImage,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(keepImage);

        // Whitespace anywhere is stripped, so a code broken across lines by a chat window still
        // reads.
        var body = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        error = null;
        if (body.Length == 0)
        {
            error = Loc.T("Paste a crosshair code first.");
            return null;
        }
        // The length cap is checked before anything is decoded, so a huge paste costs only this
        // scan.
        if (!body.StartsWith(CodePrefix, StringComparison.Ordinal) || body.Length > MaxCodeLength)
        {
            error = Loc.T("That isn't a Combo Crosshair code. A code starts with CTC1- and is copied with Copy code on a crosshair.");
            return null;
        }

        const string Damaged = "That crosshair code is damaged or incomplete. Ask for it to be copied again, all of it.";
        var json = Unpack(body[CodePrefix.Length..]);
        if (json is null)
        {
            error = Loc.T(Damaged);
            return null;
        }
        try
        {
            // Depth is capped at 16 so a deeply nested body is refused quickly instead of being
            // walked.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            // The checks short-circuit in order: the design is read before the pictures, and
            // either failing gives the same damaged message.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("d", out var designElement)
                || ReadDesign(designElement) is not { } design
                || ReadImages(root, "i") is not { } images)
            {
                error = Loc.T(Damaged);
                return null;
            }

            return KeepPictures(
                new SharedCrosshair(CleanName(root.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null), design),
                images,
                keepImage,
                out error);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            error = Loc.T(Damaged);
            return null;
        }
    }

    /// <summary>A whole set of crosshairs, packed into the single text an exported file is.</summary>
    /// <param name="crosshairs">The crosshairs to pack, each with its name.</param>
    /// <param name="png">The PNG of the picture stored under a name, or null when there's none saved.</param>
    /// <returns>The text to save.</returns>
    public static string ToFile(IEnumerable<(string Name, CrosshairDesign Design)> crosshairs, Func<string, byte[]?> png)
    {
        ArgumentNullException.ThrowIfNull(crosshairs);
        ArgumentNullException.ThrowIfNull(png);

        var set = crosshairs.ToList();
        // A picture shared by several crosshairs is stored once; with the same name, the first
        // bytes found are kept.
        var images = set
            .SelectMany(c => Pictures(c.Design, png))
            .GroupBy(p => p.Key)
            .ToDictionary(g => g.Key, g => g.First().Value);

        var file = new JsonObject
        {
            ["format"] = FileFormat,
            ["version"] = 1,
            ["crosshairs"] = new JsonArray(set.Select(c => (JsonNode)new JsonObject
            {
                ["name"] = CleanName(c.Name),
                ["design"] = DesignNode(c.Design, compact: false)
            }).ToArray())
        };
        if (images.Count > 0)
        {
            file["images"] = ImagesNode(images);
        }
        // Files are written indented with Options; only codes use the compact body.
        return file.ToJsonString(Options);
    }

    /// <summary>
    /// Reads an exported file back into the crosshairs it carries, with the same checks as a
    /// code: every design must read back, and every picture must be kept under a safe name.
    /// </summary>
    /// <param name="fileName">The file's name, for the message when it isn't a crosshair file.</param>
    /// <param name="content">The file's bytes.</param>
    /// <param name="keepImage">As for <see cref="ReadCode"/>.</param>
    /// <param name="error">Why it's not usable, for the message box to show.</param>
    /// <returns>The crosshairs in file order, or null when the file is not usable.</returns>
    public static IReadOnlyList<SharedCrosshair>? ReadFile(
        string? fileName,
        byte[] content,
        Func<byte[], CrosshairImageImport> keepImage,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(keepImage);

        error = null;
        if (content.Length > MaxFileBytes)
        {
            error = Loc.T("That file is too big to be a crosshair file.");
            return null;
        }

        const string Damaged = "That crosshair file is damaged or incomplete. Ask for it to be exported again.";
        try
        {
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            // The format marker is checked first, so another program's JSON gets its own message.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.String
                || format.GetString() != FileFormat)
            {
                error = Loc.T($"{fileName ?? "That file"} isn't a crosshair file. Crosshair files end in .{FileExtension} and are made with Export.");
                return null;
            }
            if (!root.TryGetProperty("crosshairs", out var list) || list.ValueKind != JsonValueKind.Array
                || list.GetArrayLength() is 0 or > MaxFileCrosshairs
                || ReadImages(root, "images") is not { } images)
            {
                error = Loc.T(Damaged);
                return null;
            }

            var read = new List<SharedCrosshair>();
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("design", out var designElement)
                    || ReadDesign(designElement) is not { } design)
                {
                    error = Loc.T(Damaged);
                    return null;
                }
                var name = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                // One picture that can't be kept refuses the whole file, as it does a code.
                if (KeepPictures(new SharedCrosshair(CleanName(name), design), images, keepImage, out error) is not { } kept)
                {
                    return null;
                }
                read.Add(kept);
            }
            return read;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            error = Loc.T(Damaged);
            return null;
        }
    }

    /// <summary>
    /// A name made pasteable and shortened to the width a crosshair list can draw: no control
    /// letters, runs of spaces folded into one, capped at 40.
    /// What's left reads as "Shared crosshair" when nothing readable does.
    /// </summary>
    public static string CleanName(string? name)
    {
        // Control characters go first, then splitting on spaces with empty entries removed folds
        // runs of spaces and trims both ends.
        var words = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var cleaned = string.Join(' ', words);
        if (cleaned.Length > 40)
        {
            // Cutting at 40 can leave a trailing space, which is trimmed so the name stays folded.
            cleaned = cleaned[..40].TrimEnd();
        }
        return cleaned.Length > 0 ? cleaned : Loc.T("Shared crosshair");
    }

    // A design as JSON. A code leaves out anything still at a layer's new-layer default, so
    // short crosshairs stay pasteable; a file spells every setting out.
    static JsonObject DesignNode(CrosshairDesign design, bool compact)
    {
        // Clamping first means the code reflects what the game draws, and two designs that clamp
        // alike write the same code.
        var clamped = design.Clamped();
        var layers = new JsonArray();
        foreach (var layer in clamped.Layers)
        {
            var node = (JsonObject)JsonSerializer.SerializeToNode(layer, Options)!;
            if (compact)
            {
                foreach (var (key, value) in node.ToList())
                {
                    // A setting is dropped only when it matches a freshly built layer exactly, so
                    // ReadDesign, deserializing into a new CrosshairLayer, fills each one back to
                    // the same value.
                    if (JsonNode.DeepEquals(value, NewLayer[key]))
                    {
                        node.Remove(key);
                    }
                }
            }
            layers.Add(node);
        }
        var result = new JsonObject { ["layers"] = layers };
        // A file writes seeThrough even at zero; a code leaves it out, and ReadDesign reads it
        // back as 0.
        if (clamped.SeeThrough != 0 || !compact)
        {
            result["seeThrough"] = clamped.SeeThrough;
        }
        var (glow, glowStrength) = clamped.GlowLook;
        // Glow is written only when on; ReadDesign then defaults glow to 0 and glowStrength to 70.
        if (glow > 0)
        {
            result["glow"] = glow;
            result["glowStrength"] = glowStrength;
        }
        return result;
    }

    // A design off the side of a code or a file: layers that don't read back are refused,
    // and what's kept is clamped into a crosshair the game can draw.
    static CrosshairDesign? ReadDesign(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("layers", out var layers) || layers.ValueKind != JsonValueKind.Array
            || layers.GetArrayLength() is > CrosshairDesign.MaxLayers or 0)
        {
            return null;
        }
        var back = new List<CrosshairLayer>();
        foreach (var layerElement in layers.EnumerateArray())
        {
            if (layerElement.ValueKind != JsonValueKind.Object
                || JsonSerializer.Deserialize<CrosshairLayer>(layerElement, Options) is not { } layer)
            {
                return null;
            }
            back.Add(layer);
        }
        // A missing or non-integer value reads as its default rather than refusing, and Clamped
        // pulls any out-of-range number back in.
        var seeThrough = element.TryGetProperty("seeThrough", out var st) && st.TryGetInt32(out var s) ? s : 0;
        var glow = element.TryGetProperty("glow", out var gl) && gl.TryGetInt32(out var g) ? g : 0;
        var strength = element.TryGetProperty("glowStrength", out var gs) && gs.TryGetInt32(out var p) ? p : CrosshairDesign.DefaultGlowStrength;
        return new CrosshairDesign { Layers = back, SeeThrough = seeThrough, Glow = glow, GlowStrength = strength }.Clamped();
    }

    // The pictures a design draws with, paired with their names, skipping any the caller
    // cannot read back (a picture gone since the crosshair was saved then simply doesn't
    // travel with it).
    static Dictionary<string, byte[]> Pictures(CrosshairDesign design, Func<string, byte[]?> png)
    {
        var found = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in design.Clamped().Layers
            .Where(l => l.Kind == CrosshairLayerKind.Image && l.Image is not null)
            .Select(l => l.Image!)
            .Distinct())
        {
            if (png(name) is { } bytes)
            {
                found[name] = bytes;
            }
        }
        return found;
    }

    static JsonObject ImagesNode(Dictionary<string, byte[]> images) =>
        new(images
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, (JsonNode?)Convert.ToBase64String(p.Value))));

    // The pictures a code or a file carries, named off its root object ("i" and "images"). A
    // null result means a carried name or picture that isn't safe or doesn't fit (too many,
    // oversize, or not a string) and the whole body is then refused; an absent property reads
    // as an empty set rather than a refused one.
    static Dictionary<string, byte[]>? ReadImages(JsonElement root, string property)
    {
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        if (!root.TryGetProperty(property, out var element))
        {
            return images;
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (var item in element.EnumerateObject())
        {
            // The count is checked before adding, so a 65th picture refuses the body rather than
            // being dropped.
            if (images.Count >= MaxImages
                || !CrosshairImageStore.IsId(item.Name)
                || item.Value.ValueKind != JsonValueKind.String
                || item.Value.GetString()!.Length > (MaxImageBytes + 2) / 3 * 4)
            {
                // The length check costs no memory: base64 stretches ⅓, so anything past
                // what a max-sized picture would run to is stopped before it's decoded.
                return null;
            }
            // A malformed base64 string throws FormatException here, which the reader turns into
            // the damaged-code message.
            images[item.Name] = Convert.FromBase64String(item.Value.GetString()!);
        }
        return images;
    }

    // Every carried picture, kept by the caller as PNG, with the layers that name it pointed
    // at the name it was given. A code or file with no pictures in it comes back unchanged,
    // the same object. A carried picture that can't be kept refuses the whole crosshair.
    static SharedCrosshair? KeepPictures(
        SharedCrosshair shared,
        Dictionary<string, byte[]> images,
        Func<byte[], CrosshairImageImport> keepImage,
        out string? error)
    {
        error = null;
        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var carried in shared.Design.EffectiveLayers
            .Where(l => l.Image is not null)
            .Select(l => l.Image!)
            .Distinct())
        {
            // Layers naming a picture the body didn't carry keep their name unchanged.
            if (!images.TryGetValue(carried, out var bytes))
            {
                continue;
            }
            // Each distinct picture is handed to keepImage once, even when several layers draw it.
            var kept = keepImage(bytes);
            if (kept.Id is null)
            {
                error = Loc.T($"A picture in it can't be used: {kept.Error}");
                return null;
            }
            renamed[carried] = kept.Id;
        }
        // Only layers whose picture was kept are repointed; the rest pass through untouched.
        return renamed.Count == 0
            ? shared
            : shared with { Design = shared.Design.WithLayers(shared.Design.EffectiveLayers.Select(l =>
                l.Image is { } carried && renamed.TryGetValue(carried, out var name) ? l with { Image = name } : l)).Clamped() };
    }

    // A code's packed part back into its JSON, or null when it's not a proper one (letters
    // dropped, reshuffled, or not something the packing could have made, or unpacking past
    // the size limit).
    static byte[]? Unpack(string body)
    {
        var text = body.Replace('-', '+').Replace('_', '/');
        // A code is written with its '=' padding trimmed, so padding is put back up to a multiple
        // of four before decoding; a 10-letter body, for example, gets two.
        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
        // Base64 never decodes to more bytes than it has letters, so a buffer of the text's length
        // always suffices; TryFromBase64String reports false on anything malformed rather than
        // throwing.
        var packed = new byte[text.Length];
        if (!Convert.TryFromBase64String(text, packed, out var written))
        {
            return null;
        }
        try
        {
            using var inflate = new DeflateStream(new MemoryStream(packed, 0, written), CompressionMode.Decompress);
            // One slot past the limit lets an over-long stream be told apart from one exactly at
            // the limit: filling all MaxJsonBytes + 1 bytes means the JSON ran too long and is
            // refused.
            var json = new byte[MaxJsonBytes + 1];
            var read = 0;
            while (read < json.Length && inflate.Read(json, read, json.Length - read) is var n and > 0)
            {
                read += n;
            }
            // An empty stream is refused too, since no code this class writes unpacks to nothing.
            return read is 0 or > MaxJsonBytes ? null : json[..read];
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
