// Stand-in for the Ask AI answer server, which is the maker's and can't be had here. It runs no model:
// it answers what Platform/Ai/AiClient.cs posts with a short reply written from the question and the PC
// summary it was sent, counts each install's questions per day against the Free plan's limit, and
// refuses every licence key (a source build trusts none). It listens where Core/src/Ai/ai.json points.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using GarteVia.Core.Ai;
using GarteVia.Core.Tweaks;

var app = WebApplication.Create(args);
var askedToday = new ConcurrentDictionary<string, int>();   // "yyyy-MM-dd|asker" -> questions answered that day

app.MapPost("/", (AiRequest request) =>
{
    if (!string.IsNullOrEmpty(request.LicenceKey))
        return Refusal(StatusCodes.Status401Unauthorized, AiOutcome.KeyNotAccepted);
    if (request.Question.Length > AiLimits.MaxQuestionChars)
        return Refusal(StatusCodes.Status413PayloadTooLarge, AiOutcome.TooLong);

    // A developer token lifts nothing here: it is counted like a free install.
    const int limit = AiLimits.FreeQuestionsPerDay;
    var asker = $"{DateTime.UtcNow:yyyy-MM-dd}|{request.InstallId ?? request.DevToken}";
    var asked = askedToday.AddOrUpdate(asker, 1, (_, count) => count + 1);
    if (asked > limit)
        return Refusal(StatusCodes.Status429TooManyRequests, AiOutcome.DailyLimit, 0, limit);

    return Results.Json(new { answer = Answer(request), remainingToday = limit - asked, dailyLimit = limit });
});

app.Run("https://localhost:7443");

static IResult Refusal(int status, AiOutcome outcome, int? remainingToday = null, int? dailyLimit = null) =>
    Results.Json(new { error = JsonNamingPolicy.CamelCase.ConvertName(outcome.ToString()), remainingToday, dailyLimit }, statusCode: status);

// The reply says what it is, repeats what it was asked and what it knows of the PC, and links every catalog
// tweak whose id the question names, in the [[id]] markup AiAnswerText reads.
static string Answer(AiRequest request)
{
    var text = new StringBuilder("This is GarteVia's stand-in AI server: no model runs here, so this only repeats what it was sent.\n\n");
    text.AppendLine($"You asked: \"{request.Question.Trim()}\"");
    text.AppendLine(string.IsNullOrWhiteSpace(request.PcSummary)
        ? "No PC summary was sent."
        : $"Your PC, as sent: {string.Join("; ", request.PcSummary.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))}");
    var named = TweakCatalog.All.Select(t => t.Id.Value)
        .Where(id => request.Question.Contains(id, StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
    if (named.Count > 0)
        text.AppendLine($"The tweak{(named.Count == 1 ? "" : "s")} you named: {string.Join(", ", named.Select(id => $"[[{id}]]"))}");
    return text.ToString();
}
