namespace Marquee.Server.Newsletter;

/// <summary>One title as it reads in the digest.</summary>
public sealed record NewsletterEntry(
    Guid Id,
    string Title,
    int? Year,
    string Poster,
    double? Rating,
    List<string> Genres,
    string Detail,
    DateTime AddedAtUtc)
{
    public Guid LibraryId { get; init; }
    public int? MinAge { get; init; }
}

/// <summary>
/// What's due to go out.
/// </summary>
public sealed record NewsletterContent(
    DateTime FromUtc,
    DateTime ToUtc,
    List<NewsletterEntry> Movies,
    List<NewsletterEntry> Shows,
    int EpisodeCount)
{
    public bool IsEmpty => Movies.Count == 0 && Shows.Count == 0;

    /// <summary>What this viewer can see of the round-up.</summary>
    public NewsletterContent For(Groups.GroupAccess access)
    {
        var locked = Groups.LibraryLocks.Locked;
        // With no library list, no age cap and nothing locked, the same instance comes back,
        // keeping its original episode count.
        if (access.Libraries is null && access.MaxAge is null && locked.Count == 0)
        {
            return this;
        }

        // A null library list allows every library. Under an age cap, titles with no MinAge are
        // dropped, and a title aged 12 passes a cap of 12.
        var shows = Shows.Where(e => access.Libraries is null || access.Libraries.Contains(e.LibraryId))
                         .Where(e => !locked.Contains(e.LibraryId))
                         .Where(e => access.MaxAge is not { } age || (e.MinAge is { } m && m <= age))
                         .ToList();

        // Recount the episodes this viewer has left, from the leading number of
        // each remaining show's detail.
        var episodes = shows.Sum(e => int.TryParse(e.Detail?.Split('|')[0], out var n) ? n : 0);
        // Movies pass the same three filters; the date range carries over unchanged.
        return this with
        {
            Movies = Movies.Where(e => access.Libraries is null || access.Libraries.Contains(e.LibraryId))
                           .Where(e => !locked.Contains(e.LibraryId))
                           .Where(e => access.MaxAge is not { } age || (e.MinAge is { } m && m <= age))
                           .ToList(),
            Shows = shows,
            EpisodeCount = episodes,
        };
    }
}
