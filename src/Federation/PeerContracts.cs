namespace Marquee.Server.Federation;

/// <summary>Wire contract describing a federated peer.</summary>
public sealed record PeerHello(Guid ServerId, string Name, string Version, int Libraries, bool AcceptsBackups, long QuotaBytes, long UsedBytes);

/// <summary>A federation call failure that carries the wire error code.</summary>
public sealed class FederationException(string Code, string Message, Exception? inner = null) : Exception(Message, inner)
{
    /// <summary>
    /// Wire error code; the message text and inner exception are held by the base Exception.
    /// </summary>
    public string Code { get; } = Code;
}
