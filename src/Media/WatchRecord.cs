namespace Marquee.Server.Media;
using System.Collections.Frozen;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;

/// <summary>What Continue watching needs to know about one title.</summary>
public sealed record WatchRecord(
    bool IsEpisode, string Title, int? Year, int? Tmdb, string? Imdb, int? Tvdb,
    int PlayCount, bool Played, double PositionSeconds, double DurationSeconds,
    DateTime? LastPlayedUtc,
    // Episode-only: the parent show's title and ids, plus the season and episode numbers.
    string? ShowTitle = null, int? ShowTmdb = null, string? ShowImdb = null, int? ShowTvdb = null, int? Season = null, int? Episode = null);
