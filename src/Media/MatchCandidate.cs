/*
 * Immutable record of one candidate match with optional year, poster and overview.
 */
namespace Marquee.Server.Media;

public sealed record MatchCandidate(int TmdbId, string Title, int? Year, string? Poster, string? Overview);
