/*
 * Two positional records group a title, optional year and ids, and episode numbering.
 */
namespace Marquee.Server.Media;

public sealed record MovieName(string Title, int? Year, int? TmdbId, string? ImdbId);
public sealed record EpisodeName(string ShowTitle, int? ShowYear, int Season, int Episode, int? EpisodeEnd, int? ShowTmdbId);
