namespace GarteVia.Core.Ai;

/// <summary>Sends a question to the AI server named in <see cref="AiConfig"/>.</summary>
public interface IAiClient
{
    /// <summary>False while this build has no real server address; nothing is sent then.</summary>
    bool IsSetUp { get; }

    /// <summary>The server's host name, for the line that says where a question goes.</summary>
    string ServerHost { get; }

    /// <summary>The answer, or the reason there is none.</summary>
    Task<AiReply> AskAsync(AiRequest request, CancellationToken cancellationToken);
}
