using System.Text.Json.Serialization;

namespace CodexWatchdog.App.Integrations;

/// <summary>
/// The panel bridge's first line: {"id","method","params"} in snake_case. The bridge answers
/// with the same id.
/// </summary>
public sealed record LcptRequest(string? Id, string Method)
{
    public object? Params { get; init; }
}

public sealed record LcptError(string Code, string Message);

public sealed record LcptResponse<T>(string Id, bool Ok, T? Result, LcptError? Error) where T : class;

/// <summary>
/// The bridge's protocol view: the rendezvous key it bound to and the installation it serves.
/// </summary>
public sealed record LcptProtocolView(string RendezvousKey, string InstallationId, int ProtocolVersion);

/// <summary>
/// A failure to open the panel bridge. Code is the panel reason it maps to; Source names the
/// side that failed; Retryable says a later attempt may succeed.
/// </summary>
public sealed class LcptException : Exception
{
    public LcptException(string code, string message, string? source = null, bool retryable = false,
        Exception? innerException = null) : base(message, innerException)
    {
        Code = code;
        Source = source;
        Retryable = retryable;
    }

    public string Code { get; }
    public new string? Source { get; }
    public bool Retryable { get; }
}
