/*
 * Defines the fixed set of app features the assistant may point to. Each feature is a name plus
 * the one line of wording the assistant may use for it. Each is a static get-only property, built
 * once when AiTools is first used. All gathers the eight of them in one fixed order for callers
 * that pass the whole set on.
 */
namespace GarteVia.Core.Ai;

/// <summary>
/// Something for the assistant to point to when someone asks how to do it in this app, with the
/// words it may use to say so. Keep each line to the one thing the tool does.
/// </summary>
public sealed record AiTool(string Name, string Line);

/// <summary>
/// The tools the assistant may name.
/// </summary>
public static class AiTools
{
    /// <summary>
    /// Each Line begins with the same words as Name. Where the tool has a menu path, that path
    /// follows in parentheses, and then a description of what the tool does and does not change.
    /// </summary>
    public static AiTool SmartSystemDetection { get; } = new(
        "Smart System Detection",
        "Smart System Detection (profile menu): reads this PC and shows its Windows version, graphics card and driver age, memory speed (EXPO/XMP), drive type and TRIM, monitor refresh rate, Wi-Fi or cable, power plan, Game Mode and GPU scheduling. It changes nothing.");

    public static AiTool BufferbloatTest { get; } = new(
        "Bufferbloat test",
        "Bufferbloat test (Network › Bufferbloat): measures your ping idle, then while downloading and while uploading, and grades the difference from A to F; below an A, the fix is on your router: Smart Queue Management (SQM) or QoS.");

    public static AiTool PingTest { get; } = new(
        "Ping test",
        "Ping test (Network › Tests): pings your router and three public servers (Cloudflare, Google, Quad9), plus hosts you add, and shows ping, jitter and lost pings. Most game servers don't answer pings, so this measures your connection quality: your router shows your own network, the public servers show your internet provider.");

    public static AiTool BiosGuide { get; } = new(
        "BIOS guide",
        "BIOS guide (BIOS): explains BIOS settings such as EXPO/XMP memory profiles, Resizable BAR and Secure Boot; you change them yourself.");

    public static AiTool FpsLimiter { get; } = new(
        "FPS Limiter",
        "FPS Limiter: caps the frame rate, from your monitor's refresh rate, in the NVIDIA driver or in Fortnite's or CS2's settings file (with steps for AMD and Intel).");

    public static AiTool GameBoost { get; } = new(
        "Game Boost",
        "Game Boost: while you play, closes the background apps you tick, and can pause notifications, switch the power plan and hold a 0.5 ms timer; everything comes back when you stop. It can start by itself with a game.");

    public static AiTool StartupApps { get; } = new(
        "Startup apps",
        "Startup apps (Debloat › Autoruns): one switch per program that starts with Windows.");

    /// <summary>
    /// Static initializers run in textual order, and All below reads these properties. A new tool
    /// must therefore be declared above All, or All would hold null in its place. It must also be
    /// added to All's list to be included at all.
    /// </summary>
    public static AiTool Cleaner { get; } = new(
        "Cleaner",
        "Cleaner (Debloat › System Cleaner): deletes the temporary files and caches you tick (temp files, shader, browser and launcher caches, crash reports, the Windows Update cache). It can't be undone.");

    /// <summary>Everything the assistant may name.</summary>
    public static IReadOnlyList<AiTool> All { get; } =
        [SmartSystemDetection, BufferbloatTest, PingTest, BiosGuide, FpsLimiter, GameBoost, StartupApps, Cleaner];
}
