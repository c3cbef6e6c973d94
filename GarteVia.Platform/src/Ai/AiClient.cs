using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarteVia.Core.Ai;
using GarteVia.Platform.Resources;

namespace GarteVia.Platform.Ai;

/// <summary>
/// Posts a question as JSON to the server that <c>ai.json</c> names, and reads back the answer
/// or the reason there is none. A placeholder address sends nothing.
/// </summary>
/// <remarks>
/// The server answers 200 with <c>{"answer", "remainingToday", "dailyLimit"}</c>; a refusal carries
/// <c>{"error"}</c> with the outcome's name in camelCase (for example <c>"freePoolEmpty"</c>).
/// </remarks>
public sealed class AiClient(AiConfig config) : IAiClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record ServerReply(string? Answer, int? RemainingToday, int? DailyLimit, string? Error);

    public bool IsSetUp => !config.IsPlaceholder;

    public string ServerHost => config.ServerUrl.Host;

    public async Task<AiReply> AskAsync(AiRequest request, CancellationToken cancellationToken)
    {
        if (!IsSetUp) return AiReply.Failure(AiOutcome.NotSetUp);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(Timeout);
        try
        {
            using var response = await HttpDownloader.Client.PostAsJsonAsync(config.ServerUrl, request, Json, limit.Token).ConfigureAwait(false);
            var body = await Body(response, limit.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK && body?.Answer is { Length: > 0 } text)
                return new AiReply(AiOutcome.Answered, text, body.RemainingToday, body.DailyLimit);

            var outcome = Enum.TryParse<AiOutcome>(body?.Error, ignoreCase: true, out var named) && named != AiOutcome.Answered
                ? named
                : response.StatusCode switch
                {
                    HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => AiOutcome.Busy,
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => AiOutcome.KeyNotAccepted,
                    HttpStatusCode.RequestEntityTooLarge => AiOutcome.TooLong,
                    _ => AiOutcome.ServerError,
                };
            return AiReply.Failure(outcome) with { RemainingToday = body?.RemainingToday, DailyLimit = body?.DailyLimit };
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // No connection, or no answer within the minute.
            return AiReply.Failure(AiOutcome.Offline);
        }
    }

    /// <summary>The reply's JSON, or null when it has none that reads.</summary>
    private static async Task<ServerReply?> Body(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return await response.Content.ReadFromJsonAsync<ServerReply>(Json, cancellationToken).ConfigureAwait(false); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return null; }
    }
}
