/*
 * Immutable records for the federation handshake: a request, its response, and a status query that
 * carries only a server id and token.
 */
namespace Marquee.Server.Federation;

/// <summary>Wire contracts for the federation handshake.</summary>
public sealed record HandshakeRequest(Guid ServerId, string Name, string Url, string Version, string Token, string Code);
/// <summary>
/// Positional records compare by value, so two responses with the same fields are equal.
/// </summary>
public sealed record HandshakeResponse(string Status, Guid ServerId, string Name, string Version, string Token, string VerifyCode);
public sealed record HandshakeStatusRequest(Guid ServerId, string Token);
