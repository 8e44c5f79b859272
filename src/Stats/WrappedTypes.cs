namespace Marquee.Server.Stats;

/// <summary>A top item: a movie, a series, or an artist (with Subtitle).</summary>
public sealed record WrappedTop(
    Guid? Id, string Title, string? Subtitle, string? Poster, int Plays, double Hours);

public sealed record WrappedCount(string Name, double Hours);
/// <summary>
/// One binge day for a series, where ShowId may be null.
/// </summary>
public sealed record WrappedBinge(DateOnly Date, Guid? ShowId, string Show, string? Poster, int Episodes);
public sealed record WrappedDay(DateOnly Date, double Hours);
public sealed record WrappedFirst(
    Guid ItemId, string Title, string? Subtitle, string? Poster, DateTime At);
/// <summary>
/// The viewer's place among all viewers, with Of holding how many viewers there are.
/// </summary>
public sealed record WrappedRank(int Rank, int Of);
