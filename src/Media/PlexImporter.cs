/*
 * Pulls one Plex account's watch history from a server and feeds it into the shared watch-history
 * import for a profile. ImportAsync walks every library section and keeps movies and episodes that
 * were watched or partly played. It turns each one into a WatchRecord, with external ids parsed
 * from guid strings, and hands the list to WatchHistoryImport.ApplyAsync along with the dry-run
 * flag. Episodes take their ids from their parent show, which is looked up by grandparent rating
 * key.
 */
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public sealed record PlexImportResult(string AccountId, string? Account, Guid ProfileId, int Watched, int InProgress, int Unchanged, int NotFound, List<string> NotFoundTitles, string? Error);

public sealed class PlexImporter
{
    private readonly MarqueeDb db;
    private readonly ILogger<PlexImporter> log;
    public PlexImporter(MarqueeDb db, ILogger<PlexImporter> log) { this.db = db; this.log = log; }

    public async Task<PlexImportResult> ImportAsync(PlexClient plex, string server, PlexClient.Account account, Guid profileId, bool dryRun, CancellationToken ct)
    {
        // Without a token the server can't be queried, so all counts are zero and the account's
        // note, or "no_access", becomes the error.
        if (account.Token is null) return new(account.Id, account.Name, profileId, 0, 0, 0, 0, [], account.Note ?? "no_access");
        var records = new List<WatchRecord>();
        foreach (var section in await plex.SectionsAsync(server, account.Token, ct))
        {
            if (section.Type == "movie")
                records.AddRange((await plex.ItemsAsync(server, account.Token, section.Key, type: 1, ct)).Where(Seen)
                    .Select(m => { var ids = Ids(m.Guids); return Record(m, false, ids.tmdb, ids.imdb, ids.tvdb); }));
            else if (section.Type == "show")
            {
                // ToDictionary throws if two shows in a section share a rating key.
                var shows = (await plex.ItemsAsync(server, account.Token, section.Key, type: 2, ct)).ToDictionary(s => s.RatingKey);
                foreach (var e in (await plex.ItemsAsync(server, account.Token, section.Key, type: 4, ct)).Where(Seen))
                {
                    // If the grandparent key is missing or not found, the episode keeps its own
                    // show title and gets null show ids.
                    var s = e.GrandparentRatingKey is not null ? shows.GetValueOrDefault(e.GrandparentRatingKey) : null;
                    var ids = Ids(s?.Guids ?? []);
                    // Per-episode ids stay null, so episode matching relies only on the show ids
                    // set here.
                    records.Add(Record(e, true, null, null, null) with
                    {
                        ShowTitle = s?.Title ?? e.ShowTitle, ShowTmdb = ids.tmdb, ShowImdb = ids.imdb, ShowTvdb = ids.tvdb,
                        Season = e.Season, Episode = e.Episode
                    });
                }
            }
        }
        var r = await WatchHistoryImport.ApplyAsync(db, profileId, records, dryRun, "Plex", ct);
        log.LogInformation("Plex import {Mode} for {Account} → profile {Profile}: {Watched} watched, {InProgress} in progress, {Unchanged} unchanged, {Missing} not found",
            dryRun ? "preview" : "run", account.Name, profileId, r.Watched, r.InProgress, r.Unchanged, r.NotFound);
        return new(account.Id, account.Name, profileId, r.Watched, r.InProgress, r.Unchanged, r.NotFound, r.NotFoundTitles, null);
    }

    /// <summary>
    /// Offset and duration go from milliseconds to seconds, so 90500 becomes 90.5. LastViewedAt is
    /// read as Unix seconds and converted to UTC.
    /// </summary>
    private static WatchRecord Record(PlexClient.Item m, bool episode, int? tmdb, string? imdb, int? tvdb) =>
        new(episode, m.Title, m.Year, tmdb, imdb, tvdb, m.ViewCount, m.ViewCount > 0,
            m.ViewOffsetMs / 1000.0, m.DurationMs / 1000.0,
            m.LastViewedAt is { } ts ? DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime : null);

    internal static (int? tmdb, string? imdb, int? tvdb) Ids(IEnumerable<string> guids)
    {
        int? tmdb = null, tvdb = null;
        string? imdb = null;
        foreach (var g in guids)
        {
            var i = g.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) continue;
            var val = g[(i + 3)..];
            switch (g[..i])
            {
                case "tmdb": if (int.TryParse(val, out var n)) tmdb ??= n; break;
                case "tvdb": if (int.TryParse(val, out var t)) tvdb ??= t; break;
                case "imdb": imdb ??= val; break;
            }
        }
        return (tmdb, imdb, tvdb);
    }

    /// <summary>
    /// Items never started are dropped before import.
    /// </summary>
    private static bool Seen(PlexClient.Item i) => i.ViewCount > 0 || i.ViewOffsetMs > 0;

    internal static string TitleKey(string? title, int? year) => WatchHistoryImport.TitleKey(title, year);

    /// <summary>
    /// Walks the guids in order and returns the first file id found in the dictionary for that
    /// guid's scheme. Tvdb guids are ignored when byTvdb is null, and null is returned if nothing
    /// matches.
    /// </summary>
    internal static Guid? Match(List<string> guids, Dictionary<int, Guid> byTmdb, Dictionary<int, Guid>? byTvdb, Dictionary<string, Guid> byImdb)
    {
        foreach (var g in guids)
        {
            var i = g.IndexOf("://", StringComparison.Ordinal);
            if (i < 0) continue;
            var scheme = g[..i];
            var id = g[(i + 3)..];
            if (scheme == "tmdb" && int.TryParse(id, out var t) && byTmdb.TryGetValue(t, out var fileId)) return fileId;
            if (scheme == "tvdb" && byTvdb is not null && int.TryParse(id, out var v) && byTvdb.TryGetValue(v, out var vfileId)) return vfileId;
            if (scheme == "imdb" && byImdb.TryGetValue(id, out fileId)) return fileId;
        }
        return null;
    }
}
