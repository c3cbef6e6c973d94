using System;

namespace GarteVia.Core.Engine;

/// <summary>A change that is in effect and that the user wants a record of.</summary>
/// <remarks>Carries the <b>current</b> value as well as the one it changed from.</remarks>
public sealed record ReportChange
(
    string Tweak,
    string Setting,
    string Original,
    string New,
    string Now,
    DateTimeOffset When);

/// <summary>One command run, for the "what has changed on my machine" section.</summary>
public sealed record ReportHistoryItem(DateTimeOffset When, string What, string Result);
