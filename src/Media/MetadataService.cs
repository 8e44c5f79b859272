using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Fills empty items with metadata from TMDB. Scan never waits for this: describing movies is a background job that can
/// catch up at its own pace, and can always be run again for items that could not be matched yet.
/// </summary>
public sealed class MetadataService(MarqueeDb db, SettingsService settings, IHttpClientFactory httpFactory, MetadataHealth health, FanartArtwork fanart, ILogger<MetadataService> logger)
{
    public async Task<TmdbClient?> CreateTmdbAsync(CancellationToken ct)
    {
        var key = await settings.GetSecretAsync("metadata.tmdbKey", ct);
        // A blank key gives no client, and callers treat that as "no TMDB key".
        return string.IsNullOrWhiteSpace(key) ? null : new TmdbClient(httpFactory.CreateClient("metadata"), key.Trim());
    }

    public async Task<FanartClient?> CreateFanartAsync(CancellationToken ct)
    {
        var key = await settings.GetSecretAsync("metadata.fanartKey", ct);
        return string.IsNullOrWhiteSpace(key) ? null : fanart.Client(key);
    }

    /// <summary>
    /// Describes everything that is still waiting in one library: movies and the root item of a series first, then the
    /// series whose seasons or episodes are still waiting. A brand new series therefore gets its overview immediately,
    /// while the episodes follow one show at a time; a title that fails is marked as failed so the rest of the library
    /// keeps getting descriptions.
    /// </summary>
    public async Task ProcessPendingAsync(Guid libraryId, Action<int, int> progress, CancellationToken ct)
    {
        var tmdb = await CreateTmdbAsync(ct);
        if (tmdb is null)
        {
            // This count only decides whether to warn. The items stay Pending, so they are
            // processed once a key is added.
            var missing = await db.Items.CountAsync(i => i.LibraryId == libraryId && (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.MetadataState == MetadataState.Pending, ct);
            if (missing > 0)
            {
                health.ApiFailed("no_key", "No TMDB API key");
                logger.LogWarning("No TMDB API key: {Count} titles wait for descriptions and posters. Add the key under Admin → Metadata & subtitles.", missing);
            }

            return;
        }

        var options = await settings.GetAsync<MetadataSettings>(ct);
        // Most recent additions first: a title added yesterday must not wait until everything older has been looked up,
        // and the user watching the admin screen sees progress on the titles they just added.
        var roots = await db.Items.AsNoTracking()
            .Where(i => i.LibraryId == libraryId && (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.MetadataState == MetadataState.Pending)
            .OrderByDescending(i => i.AddedAtUtc).Select(i => i.Id).ToListAsync(ct);
        var dependents = await db.Items.AsNoTracking()
            .Where(i => i.LibraryId == libraryId && (i.Type == ItemType.Season || i.Type == ItemType.Episode) && i.MetadataState == MetadataState.Pending && i.ShowId != null)
            .Select(i => i.ShowId!.Value).Distinct().ToListAsync(ct);
        // Shows whose only pending work is in seasons or episodes are queued after the roots, and
        // each show only once. For example, roots [A, B] and dependents [B, C] give the order A,
        // B, C.
        var work = roots.Concat(dependents.Except(roots)).ToList();

        var fanartClient = await CreateFanartAsync(ct);
        var done = 0;
        progress(0, work.Count);
        foreach (var id in work)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await RefreshAsync(tmdb, fanartClient, options, id, ct: ct);
                health.ApiOk();
            }
            catch (MetadataKeyException)
            {
                health.ApiFailed("key_refused", "TMDB refused the API key");
                logger.LogWarning("TMDB refused the API key; metadata paused until the key is fixed.");
                // Returning also skips the fanart backfill and the ratings, because every further
                // TMDB call would be refused too.
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Server trouble or a flaky connection: this title is marked as failed and the rest of the library goes on.
                health.ApiFailed(MetadataHealth.Classify(ex), ex.Message);
                logger.LogWarning(ex, "Metadata for item {Item} failed", id);
                // This writes straight to the database, outside the change tracker, so the failed
                // mark is stored even though the item's tracked changes are cleared below.
                await db.Items.Where(i => i.Id == id).ExecuteUpdateAsync(u => u.SetProperty(i => i.MetadataState, MetadataState.Failed), ct);
            }

            // Dropping tracked entities here also throws away whatever a failed title had
            // half-applied, so those changes are never saved by a later SaveChanges. It also keeps
            // the tracker from growing over a whole library.
            db.ChangeTracker.Clear();
            progress(++done, work.Count);
        }

        if (fanartClient is not null)
            await BackfillFanartAsync(tmdb, fanartClient, options, libraryId, ct);

        await RefreshRatingsAsync(libraryId, ct);
    }

    /// <summary>
    /// Matched titles that were never checked on fanart.tv are looked up in batches of at most 500, newest first; a title
    /// that still has no logo is checked again once its last check is more than a month old.
    /// </summary>
    async Task BackfillFanartAsync(TmdbClient tmdb, FanartClient client, MetadataSettings options, Guid libraryId, CancellationToken ct)
    {
        var retry = DateTime.UtcNow.AddDays(-30);
        // && binds before ||, so a title is picked when it was never checked, or when it has no
        // logo and its last check is older than 30 days.
        var missing = await db.Items.AsNoTracking()
            .Where(i => i.LibraryId == libraryId && i.TmdbId != null &&
                        (i.Type == ItemType.Movie || i.Type == ItemType.Show) && i.MetadataState == MetadataState.Matched &&
                        (i.FanartCheckedAtUtc == null || i.Logo == null && i.FanartCheckedAtUtc < retry))
            .OrderByDescending(i => i.AddedAtUtc).Select(i => i.Id).Take(500).ToListAsync(ct);

        foreach (var id in missing)
        {
            ct.ThrowIfCancellationRequested();
            var item = await db.Items.FirstAsync(i => i.Id == id, ct);
            if (item.Type == ItemType.Show && item.TvdbId is null)
            {
                // Shows that were matched without a TVDB number get it first
                try
                {
                    var details = await tmdb.GetAsync<TmdbClient.ExternalIds>($"tv/{item.TmdbId}/external_ids", ct);
                    item.TvdbId = details?.TvdbId is > 0 ? details.TvdbId : null;
                }
                catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or MetadataKeyException && !ct.IsCancellationRequested)
                {
                    logger.LogWarning("TVDB id of {Title} not found: {Error}", item.Title, ex.Message);
                    // Skipping leaves FanartCheckedAtUtc untouched, so the title is picked up
                    // again on the next backfill.
                    continue;
                }
            }
            // False means fanart.tv refused its key. The whole backfill stops, because every
            // further title would be refused as well.
            if (!await ApplyFanartAsync(client, item, options, ct)) return;

            item.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            // Each title is saved and cleared on its own, so a failure later in the batch cannot
            // lose the titles already done.
            db.ChangeTracker.Clear();
        }
    }

    public async Task<bool> RefreshItemAsync(Guid id, int? forceMatch = null, CancellationToken ct = default)
    {
        // Unlike the background job, an interactive refresh reports a missing key by throwing
        // instead of returning quietly.
        var tmdb = await CreateTmdbAsync(ct) ?? throw new MetadataKeyException("tmdb");
        var options = await settings.GetAsync<MetadataSettings>(ct);
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return false;

        // A season or episode is refreshed through its show, because seasons and episodes are only
        // described as part of their series.
        var rootId = item.Type is ItemType.Season or ItemType.Episode ? item.ShowId!.Value : item.Id;
        var fanartClient = await CreateFanartAsync(ct);
        await RefreshAsync(tmdb, fanartClient, options, rootId, forceMatch, ct);
        // The match may have changed, so re-read its ratings instead of waiting for the monthly check.
        await db.Items.Where(i => i.Id == rootId).ExecuteUpdateAsync(u => u.SetProperty(i => i.RatingsUpdatedAtUtc, (DateTime?)null), ct);
        await RefreshRatingsAsync(item.LibraryId, ct, onlyItem: rootId);
        return true;
    }

    /// <summary>Candidates for the manual match dialog. Nothing is cached; an admin asks, reads and moves on.</summary>
    public async Task<List<MatchCandidate>> SearchAsync(ItemType type, string query, int? year, CancellationToken ct)
    {
        var tmdb = await CreateTmdbAsync(ct) ?? throw new MetadataKeyException("tmdb");
        var options = await settings.GetAsync<MetadataSettings>(ct);
        var lang = TmdbLanguage(options.Language);

        if (type == ItemType.Movie)
        {
            var results = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.MovieResult>>(
                "search/movie", ct, ("query", query), ("year", year?.ToString()), ("language", lang));
            // At most 12 candidates are shown. A result without a title gets an empty one.
            return results?.Results.Take(12).Select(m => new MatchCandidate(m.Id, m.Title ?? "", ParseYear(m.ReleaseDate), m.PosterPath, m.Overview)).ToList() ?? [];
        }
        else
        {
            var results = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.TvResult>>(
                "search/tv", ct, ("query", query), ("first_air_date_year", year?.ToString()), ("language", lang));
            return results?.Results.Take(12).Select(m => new MatchCandidate(m.Id, m.Name ?? "", ParseYear(m.FirstAirDate), m.PosterPath, m.Overview)).ToList() ?? [];
        }
    }

    async Task RefreshAsync(TmdbClient tmdb, FanartClient? fanartClient, MetadataSettings options, Guid id, int? forceMatch = null, CancellationToken ct = default)
    {
        var item = await db.Items.FirstOrDefaultAsync(i => i.Id == id, ct);
        if (item is null) return;

        if (forceMatch is not null)
        {
            item.TmdbId = forceMatch;
            // Setting the state to Pending makes a show's wasMatched false, so every season is
            // read again under the forced id. A TmdbId that is already set also skips the title
            // search.
            item.MetadataState = MetadataState.Pending;
        }

        if (item.Type == ItemType.Movie)
            await RefreshMovieAsync(tmdb, options, item, ct);
        else
            await RefreshShowAsync(tmdb, options, item, ct);

        // Artwork changes independently of the description, so matched titles re-check fanart.tv on every refresh.
        if (fanartClient is not null && item.MetadataState == MetadataState.Matched)
            await ApplyFanartAsync(fanartClient, item, options, ct);

        // The timestamps are set even when nothing was found, so they record the attempt rather
        // than a match.
        item.MetadataUpdatedAtUtc = DateTime.UtcNow;
        item.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Stores the fanart.tv artwork for a title. A rejected key clears the check time so the title is looked up again
    /// once the key is fixed; a connection problem is logged and skipped. Returns false when metadata has to stop on an
    /// API key.
    /// </summary>
    async Task<bool> ApplyFanartAsync(FanartClient client, MediaItem item, MetadataSettings options, CancellationToken ct)
    {
        try
        {
            await fanart.ApplyAsync(client, item, options, ct);
            return true;
        }
        catch (MetadataKeyException)
        {
            // A fanart.tv key has nothing to do with the TMDB one and keeps failing until it is fixed, so the title
            // is checked again on a later run.
            item.FanartCheckedAtUtc = null;
            logger.LogWarning("fanart.tv refused the API key; check it under Admin → Metadata & subtitles.");
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Returning true lets the caller carry on with other titles. FanartCheckedAtUtc is
            // left as the fanart step set it.
            logger.LogWarning("fanart.tv lookup for {Title} failed: {Error}", item.Title, ex.Message);
            return true;
        }
    }

    async Task RefreshMovieAsync(TmdbClient tmdb, MetadataSettings options, MediaItem item, CancellationToken ct)
    {
        var lang = TmdbLanguage(options.Language);
        var tmdbId = item.TmdbId ?? await FindMovieAsync(tmdb, item, lang, ct);
        if (tmdbId is null)
        {
            item.MetadataState = MetadataState.NotFound;
            logger.LogInformation("No TMDB match for movie {Title} ({Year})", item.Title, item.Year);
            return;
        }

        var m = await tmdb.GetAsync<TmdbClient.Movie>($"movie/{tmdbId}", ct, ("language", lang), ("append_to_response", "credits,release_dates"));
        // The stored id gave nothing back, so it is cleared and the next refresh searches by title
        // again.
        if (m is null) { item.TmdbId = null; item.MetadataState = MetadataState.NotFound; return; }

        // Some translations miss their overview, so fall back to English instead of leaving the panel empty.
        var overview = m.Overview;
        var tagline = m.Tagline;
        if (string.IsNullOrWhiteSpace(overview) && lang != "en-US")
        {
            var en = await tmdb.GetAsync<TmdbClient.Movie>($"movie/{tmdbId}", ct, ("language", "en-US"));
            overview = en?.Overview;
            // The English tagline only fills a tagline that is null. The overview takes the
            // English one even when that one is null too.
            tagline ??= en?.Tagline;
        }

        item.TmdbId = m.Id;
        // The local title is kept when TMDB has no name for it.
        item.Title = string.IsNullOrWhiteSpace(m.Title) ? item.Title : m.Title!;
        item.SortTitle = FilenameParser.SortTitle(item.Title);
        item.OriginalTitle = m.OriginalTitle;
        item.OriginalLanguage = LanguageCodes.Normalize(m.OriginalLanguage);
        item.ReleaseDate = ParseDate(m.ReleaseDate);
        // The year follows the TMDB release date when it parses and otherwise stays as it was.
        item.Year = item.ReleaseDate?.Year ?? item.Year;
        item.Overview = NullIfEmpty(overview);
        item.Tagline = NullIfEmpty(tagline);
        item.RuntimeMinutes = m.Runtime is > 0 ? m.Runtime : item.RuntimeMinutes;
        item.Genres = m.Genres?.Select(g => g.Name).ToList() ?? [];
        item.Studio = m.ProductionCompanies?.FirstOrDefault()?.Name;
        // An average of 0 means unrated and is stored as null. Otherwise it is rounded to one
        // decimal, so 7.456 becomes 7.5.
        item.TmdbRating = m.VoteAverage is > 0 ? Math.Round(m.VoteAverage.Value, 1) : null;
        item.Poster = m.PosterPath ?? item.Poster;
        item.Backdrop = m.BackdropPath ?? item.Backdrop;
        item.ImdbId = NullIfEmpty(m.ImdbId) ?? item.ImdbId;
        item.CastJson = CastJson(m.Credits);
        item.ContentRating = Certification(m.ReleaseDates, options.Country);
        item.TmdbCollectionId = m.BelongsToCollection?.Id;
        item.SagaCheckedAtUtc = DateTime.UtcNow;
        item.ExtrasCheckedAtUtc = null;   // extras are looked up again for this match
        item.MetadataState = MetadataState.Matched;
        logger.LogInformation("Movie {Title} ({Year}) matched to TMDB {TmdbId}, poster {Poster}", item.Title, item.Year, m.Id, item.Poster ?? "none");
    }

    // Movie:
    // 1. The IMDb id is known: look it up directly.
    // 2. Title search with the year, picking the best name match among the results.
    // 3. Without results, a search without the year, keeping only results within a year of the wanted one.
    static async Task<int?> FindMovieAsync(TmdbClient tmdb, MediaItem item, string lang, CancellationToken ct)
    {
        if (item.ImdbId is not null)
        {
            var found = await tmdb.GetAsync<TmdbClient.FindResults>($"find/{item.ImdbId}", ct, ("external_source", "imdb_id"));
            var hit = found?.MovieResults.FirstOrDefault();
            if (hit is not null) return hit.Id;
        }

        var results = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.MovieResult>>("search/movie", ct, ("query", item.Title), ("year", item.Year?.ToString()), ("language", lang));
        if (results is { Results.Count: > 0 })
            return Best(results.Results.Select(x => (x.Id, x.Title ?? "", x.OriginalTitle ?? "", ParseYear(x.ReleaseDate))), item);

        if (item.Year is not null)
        {
            var loose = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.MovieResult>>("search/movie", ct, ("query", item.Title), ("language", lang));
            // When the wanted year is 2010, results from 2009 to 2011 are kept. Results without a
            // parsable release date are dropped.
            var sameYear = loose?.Results.Where(x => ParseYear(x.ReleaseDate) is { } y && Math.Abs(y - item.Year.Value) <= 1).ToList();
            if (sameYear is { Count: > 0 })
                return Best(sameYear.Select(x => (x.Id, x.Title ?? "", x.OriginalTitle ?? "", ParseYear(x.ReleaseDate))), item);
        }

        return null;
    }

    async Task RefreshShowAsync(TmdbClient tmdb, MetadataSettings options, MediaItem show, CancellationToken ct)
    {
        var lang = TmdbLanguage(options.Language);
        var tmdbId = show.TmdbId ?? await FindShowAsync(tmdb, show, lang, ct);
        // Children are loaded before the match check so they can be marked as well when the series
        // is not found.
        var children = await db.Items.Where(c => c.ShowId == show.Id).ToListAsync(ct);
        if (tmdbId is null)
        {
            show.MetadataState = MetadataState.NotFound;
            logger.LogInformation("No TMDB match for series {Title}", show.Title);
            // Only pending children are marked, so seasons and episodes matched earlier keep their
            // data.
            foreach (var x in children.Where(c => c.MetadataState == MetadataState.Pending)) x.MetadataState = MetadataState.NotFound;
            return;
        }

        var s = await tmdb.GetAsync<TmdbClient.Show>($"tv/{tmdbId}", ct, ("language", lang), ("append_to_response", "credits,external_ids,content_ratings"));
        if (s is null) { show.TmdbId = null; show.MetadataState = MetadataState.NotFound; return; }

        var overview = s.Overview;
        if (string.IsNullOrWhiteSpace(overview) && lang != "en-US")
            overview = (await tmdb.GetAsync<TmdbClient.Show>($"tv/{tmdbId}", ct, ("language", "en-US")))?.Overview;

        // Remember whether the series was already matched before this refresh: only then can complete seasons be skipped.
        var wasMatched = show.MetadataState == MetadataState.Matched;

        show.TmdbId = s.Id;
        show.Title = string.IsNullOrWhiteSpace(s.Name) ? show.Title : s.Name!;
        show.SortTitle = FilenameParser.SortTitle(show.Title);
        show.OriginalTitle = s.OriginalName;
        show.OriginalLanguage = LanguageCodes.Normalize(s.OriginalLanguage);
        show.ReleaseDate = ParseDate(s.FirstAirDate);
        show.Year = show.ReleaseDate?.Year ?? show.Year;
        show.Overview = NullIfEmpty(overview);
        show.Tagline = NullIfEmpty(s.Tagline);
        // An empty list or a runtime of 0 keeps the runtime already stored.
        show.RuntimeMinutes = s.EpisodeRunTime?.FirstOrDefault() is > 0 and var rt ? rt : show.RuntimeMinutes;
        show.Genres = s.Genres?.Select(g => g.Name).ToList() ?? [];
        show.Studio = s.Networks?.FirstOrDefault()?.Name;
        show.TmdbRating = s.VoteAverage is > 0 ? Math.Round(s.VoteAverage.Value, 1) : null;
        show.Poster = s.PosterPath ?? show.Poster;
        show.Backdrop = s.BackdropPath ?? show.Backdrop;
        show.ImdbId = NullIfEmpty(s.ExternalIds?.ImdbId) ?? show.ImdbId;
        // A TVDB number of 0 counts as absent and keeps the stored one.
        show.TvdbId = s.ExternalIds?.TvdbId is > 0 and var tvdb ? tvdb : show.TvdbId;
        show.CastJson = CastJson(s.Credits);
        show.ExtrasCheckedAtUtc = null;   // extras are looked up again for this match
        show.ContentRating = s.ContentRatings?.Results.FirstOrDefault(r => r.Iso31661 == options.Country)?.Rating
                             ?? s.ContentRatings?.Results.FirstOrDefault(r => r.Iso31661 == "US")?.Rating;
        show.MetadataState = MetadataState.Matched;
        logger.LogInformation("Series {Title} matched to TMDB {TmdbId}, poster {Poster}", show.Title, tmdbId, show.Poster ?? "none");

        foreach (var season in children.Where(c => c.Type == ItemType.Season))
        {
            var episodes = children.Where(c => c.Type == ItemType.Episode && c.ParentId == season.Id).ToList();
            // wasMatched has to be read before the show is set to Matched above. Otherwise a new
            // or rematched series would skip seasons that were never looked up under its current
            // id.
            if (wasMatched && season.MetadataState == MetadataState.Matched &&
                episodes.All(e => e.MetadataState == MetadataState.Matched)) continue;   // already complete, no need to look it up again

            var detail = await tmdb.GetAsync<TmdbClient.Season>($"tv/{s.Id}/season/{season.SeasonNumber}", ct, ("language", lang));
            if (detail is null)
            {
                season.MetadataState = MetadataState.NotFound;
                foreach (var e in episodes) e.MetadataState = MetadataState.NotFound;
                continue;
            }

            // Some TMDB language editions lack episode descriptions or ship untranslated episode names ("Aflevering 3").
            // When a description is missing, the same season is read once in English to fill the gaps.
            Dictionary<int, TmdbClient.Episode>? englishFallback = null;
            // Episodes may be null, which gives null; "is true" treats that as no gaps.
            if (lang != "en-US" && detail.Episodes?.Any(e => string.IsNullOrWhiteSpace(e.Overview)) is true)
            {
                var english = await tmdb.GetAsync<TmdbClient.Season>($"tv/{s.Id}/season/{season.SeasonNumber}", ct, ("language", "en-US"));
                englishFallback = english?.Episodes?.ToDictionary(e => e.EpisodeNumber);
            }

            season.Title = string.IsNullOrWhiteSpace(detail.Name) ? season.Title : detail.Name!;
            season.Overview = NullIfEmpty(detail.Overview);
            season.Poster = detail.PosterPath ?? season.Poster;
            season.ReleaseDate = ParseDate(detail.AirDate);
            season.Year = season.ReleaseDate?.Year;
            season.TmdbId = s.Id;
            season.MetadataState = MetadataState.Matched;
            season.MetadataUpdatedAtUtc = DateTime.UtcNow;

            // A season without an episode list gives an empty map, so every episode in it ends up
            // NotFound.
            var byNumber = detail.Episodes?.ToDictionary(e => e.EpisodeNumber) ?? new();
            foreach (var e in episodes)
            {
                // -1 stands for a file without an episode number, so such an episode is marked
                // NotFound.
                if (!byNumber.TryGetValue(e.EpisodeNumber ?? -1, out var ep)) { e.MetadataState = MetadataState.NotFound; continue; }
                // A file that spans several episodes is matched to the first one; its name covers the whole range so
                // the title fits what the file actually holds. Description and runtime stay the first episode's.
                var title = ep.Name;
                // A file covering episodes 1 to 2 gets a name like "Pilot / Part Two". The end
                // number is used only when that episode exists and has a name.
                if (e.EpisodeNumberEnd is int end && byNumber.TryGetValue(end, out var last) && !string.IsNullOrWhiteSpace(last.Name))
                    title = $"{ep.Name} / {last.Name}";
                var episodeOverview = ep.Overview;
                if (string.IsNullOrWhiteSpace(episodeOverview) && englishFallback?.TryGetValue(ep.EpisodeNumber, out var en) is true)
                {
                    episodeOverview = en.Overview;
                    if (string.IsNullOrWhiteSpace(title) || title.StartsWith("Aflevering ", StringComparison.Ordinal)) title = en.Name ?? title;
                }

                e.Title = string.IsNullOrWhiteSpace(title) ? e.Title : title!;
                e.Overview = NullIfEmpty(episodeOverview);
                e.Still = ep.StillPath ?? e.Still;
                e.ReleaseDate = ParseDate(ep.AirDate);
                e.Year = e.ReleaseDate?.Year;
                e.RuntimeMinutes = ep.Runtime is > 0 ? ep.Runtime : e.RuntimeMinutes;
                e.TmdbRating = ep.VoteAverage is > 0 ? Math.Round(ep.VoteAverage.Value, 1) : null;
                e.TmdbId = s.Id;
                e.MetadataState = MetadataState.Matched;
                e.MetadataUpdatedAtUtc = DateTime.UtcNow;
            }
        }
    }

    static async Task<int?> FindShowAsync(TmdbClient tmdb, MediaItem show, string lang, CancellationToken ct)
    {
        if (show.ImdbId is not null)
        {
            var found = await tmdb.GetAsync<TmdbClient.FindResults>($"find/{show.ImdbId}", ct, ("external_source", "imdb_id"));
            var hit = found?.TvResults.FirstOrDefault();
            if (hit is not null) return hit.Id;
        }

        var results = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.TvResult>>("search/tv", ct, ("query", show.Title), ("first_air_date_year", show.Year?.ToString()), ("language", lang));
        if (results is { Results.Count: > 0 })
            return Best(results.Results.Select(x => (x.Id, x.Name ?? "", x.OriginalName ?? "", ParseYear(x.FirstAirDate))), show);

        if (show.Year is not null)
        {
            var loose = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.TvResult>>("search/tv", ct, ("query", show.Title), ("language", lang));
            // Unlike the movie search, any result is accepted here. Best still prefers one from
            // the wanted year.
            if (loose is { Results.Count: > 0 })
                return Best(loose.Results.Select(x => (x.Id, x.Name ?? "", x.OriginalName ?? "", ParseYear(x.FirstAirDate))), show);
        }

        return null;
    }

    // Among the results, prefer a name match from the wanted year, then any result from that year, then the first name
    // match, then the first result.
    internal static int Best(IEnumerable<(int Id, string Title, string Original, int? Year)> results, MediaItem item)
    {
        var list = results.ToList();
        var wanted = Simplify(item.Title);
        var named = list.Where(r => Simplify(r.Title) == wanted || Simplify(r.Original) == wanted).ToList();
        if (item.Year is { } year)
        {
            // FirstOrDefault on a tuple returns the default tuple, whose Id is 0, when nothing
            // matches. So Id 0 means "no pick" here, and a result that really had Id 0 would be
            // passed over.
            var pick = named.FirstOrDefault(r => r.Year == year); if (pick.Id != 0) return pick.Id;
            var any = list.FirstOrDefault(r => r.Year == year); if (any.Id != 0) return any.Id;
        }
        // list[0] throws on an empty list, so callers only pass results they have already checked
        // to be non-empty.
        return named.Count > 0 ? named[0].Id : list[0].Id;
    }

    /// <summary>
    /// Case, spaces and punctuation are ignored, so "The Matrix!" becomes "thematrix". Null is
    /// treated as empty.
    /// </summary>
    internal static string Simplify(string s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Reads ratings from IMDb, Rotten Tomatoes and Metacritic through OMDb (when a key is configured) for titles that
    /// have none yet or were last read more than a month ago, at most 200 per run and titles without ratings first. It
    /// runs after every scan, so new titles never wait for the monthly refresh.
    /// </summary>
    async Task RefreshRatingsAsync(Guid libraryId, CancellationToken ct, Guid? onlyItem = null)
    {
        var key = await settings.GetSecretAsync("metadata.omdbKey", ct);
        if (string.IsNullOrWhiteSpace(key)) return;
        // The block is static, so one refusal pauses OMDb for every instance in the process.
        if (DateTime.UtcNow < omdbBlockedUntil) return; // OMDb refused earlier; wait until the block expires

        var stale = DateTime.UtcNow.AddDays(-30);
        var titles = db.Items.Where(i => i.LibraryId == libraryId && i.ImdbId != null &&
            (i.Type == ItemType.Movie || i.Type == ItemType.Show) && (i.RatingsUpdatedAtUtc == null || i.RatingsUpdatedAtUtc < stale));
        if (onlyItem is not null) titles = titles.Where(i => i.Id == onlyItem);
        // OrderBy on a bool puts false before true, so titles that were never read come first and
        // the newest additions lead within each group.
        var work = await titles.OrderBy(i => i.RatingsUpdatedAtUtc != null).ThenByDescending(i => i.AddedAtUtc).Take(200).ToListAsync(ct);

        var http = httpFactory.CreateClient("metadata");
        foreach (var item in work)
        {
            // Breaking leaves the rest untouched, so they stay stale and are picked first by the
            // next run.
            if (!TakeOmdbCall()) break; // the daily budget is spent, the next run continues from here

            try
            {
                using var response = await http.GetAsync($"https://www.omdbapi.com/?apikey={Uri.EscapeDataString(key.Trim())}&i={item.ImdbId}", ct);
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The block lasts 12 hours from the refusal.
                    omdbBlockedUntil = DateTime.UtcNow.AddHours(12); // invalid key or the free daily limit; try again after a while
                    logger.LogWarning("OMDb refused the request (invalid key or daily limit reached)");
                    break;
                }
                // Any other failure status leaves RatingsUpdatedAtUtc unset, so the title is asked for
                // again on the next run.
                if (!response.IsSuccessStatusCode) continue;
                var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct);

                ApplyOmdb(item, json);
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or InvalidOperationException or KeyNotFoundException && !ct.IsCancellationRequested)
            {
                // The title keeps RatingsUpdatedAtUtc unset and is asked for again on the next run.
                logger.LogWarning("OMDb lookup for {Title} failed: {Error}", item.Title, ex.Message);
                continue;
            }
            item.RatingsUpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
        }
    }

    internal static void ApplyOmdb(MediaItem item, System.Text.Json.JsonElement json)
    {
        // An OMDb "False" response changes no ratings, but the caller still stamps
        // RatingsUpdatedAtUtc. The title is therefore not asked again for 30 days.
        if (json.TryGetProperty("Response", out var resp) && resp.GetString() == "False") return;
        // Invariant culture makes "7.8" parse the same whatever the server locale is. A value such
        // as "N/A" fails to parse and leaves the stored rating as it was.
        if (json.TryGetProperty("imdbRating", out var r) && double.TryParse(r.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var imdb))
            item.ImdbRating = imdb;
        // Thousands separators are removed first, so "1,234,567" becomes 1234567.
        if (json.TryGetProperty("imdbVotes", out var v) && int.TryParse(v.GetString()?.Replace(",", ""), out var votes))
            item.ImdbVotes = votes;
        if (json.TryGetProperty("Metascore", out var m) && int.TryParse(m.GetString(), out var meta))
            item.Metacritic = meta;
        if (json.TryGetProperty("Ratings", out var ratings) && ratings.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var rating in ratings.EnumerateArray())
            {
                var source = rating.GetProperty("Source").GetString();
                var value = rating.GetProperty("Value").GetString() ?? "";
                // "87%" becomes 87. A Metacritic value such as "74/100" gives 74, and it is only
                // used when Metascore did not already provide a score.
                if (source == "Rotten Tomatoes" && int.TryParse(value.TrimEnd('%'), out var rt)) item.RottenTomatoes = rt;
                else if (source == "Metacritic" && item.Metacritic is null && int.TryParse(value.Split('/')[0], out var mc)) item.Metacritic = mc;
            }
        }
    }

    // Daily OMDb allowance shared by all instances in the process.
    /// All uses of the api key combined (the free tier has a limit of 1,000 requests).
    static int omdbCallsToday;
    static DateOnly omdbDay;
    /// Set when OMDb refuses a request; no calls are made before this time.
    static DateTime omdbBlockedUntil;
    const int OmdbDailyBudget = 900;

    static bool TakeOmdbCall()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (today != omdbDay) { omdbDay = today; omdbCallsToday = 0; }
        // The counter resets whenever the UTC day changes. Increment returns the new value, so the
        // 900th call of the day is allowed and the 901st is refused.
        return Interlocked.Increment(ref omdbCallsToday) <= OmdbDailyBudget;
    }

    /// <summary>The language code for TMDB.</summary>
    public static string TmdbLanguage(string lang) => lang switch { "nl" => "nl-NL", "en" => "en-US", _ => lang };

    static string? CastJson(TmdbClient.Credits? credits)
    {
        // A missing or empty cast stores null instead of an empty list.
        if (credits?.Cast is not { Count: > 0 } cast) return null;
        // At most the first 15 cast members, in billing order.
        return System.Text.Json.JsonSerializer.Serialize(cast.OrderBy(c => c.Order).Take(15).Select(c => new { id = c.Id, name = c.Name, role = c.Character, photo = c.ProfilePath }));
    }

    static string? Certification(TmdbClient.ReleaseDates? dates, string country)
    {
        // The configured country is tried first, then US.
        foreach (var c in new[] { country, "US" })
        {
            var rd = dates?.Results.FirstOrDefault(r => r.Iso31661 == c);
            // The first release date with a non-empty certification wins for each country.
            var cert = rd?.ReleaseDates.Select(d => d.Certification).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (cert is not null) return cert;
        }
        return null;
    }

    /// <summary>
    /// Only an exact yyyy-MM-dd parses, so "" or "2020" gives null.
    /// </summary>
    static DateOnly? ParseDate(string? s) => DateOnly.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    static int? ParseYear(string? s) => ParseDate(s)?.Year;
    static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
