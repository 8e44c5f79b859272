/*
 * Serves the items of a collection and keeps film-series "saga" collections in step with TMDB.
 * Items starts from the age-filtered item set. It then either applies a smart collection's parsed
 * rules, sort and limit, or keeps only items with membership rows and orders them. SyncSagasAsync
 * first runs LookUpSeriesAsync to record each unchecked movie's series id, then groups movies by
 * library and series. It creates missing sagas, using FetchSeriesAsync for their details,
 * reconciles their membership rows, and deletes non-dismissed sagas that no longer have a
 * qualifying group. CleanUpAsync separately removes rows left without an item or library.
 */
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Collections;

/// <summary>
/// The collections screens' view-time logic: a collection's visible items, with
/// the viewer's age restriction applied, and the film-series sync that builds the sagas.
/// </summary>
public sealed class CollectionService(
    MarqueeDb db,
    MetadataService metadata,
    SettingsService settings,
    ILogger<CollectionService> logger
)
{
    /// <summary>A collection's visible items for a profile: saved order for custom ones, sort options for smart.</summary>
    public IQueryable<MediaItem> Items(
        Collection c,
        ItemType type,
        Access access,
        Guid profileId
    )
    {
        // The age filter comes first, so both the smart and the custom branch only see items this
        // access level allows.
        var items = AgeFilter
            .AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => i.LibraryId == c.LibraryId && i.Type == type);

        if (c.Kind == CollectionKind.Smart)
        {
            // A null result from Parse falls back to a default-constructed rule set.
            var rules = SmartRules.Parse(c.RulesJson) ?? new();
            var picked = SmartRules.Sort(
                rules.Apply(items, db, c.LibraryId, type, profileId),
                c.Sort,
                type
            );
            // The limit applies after sorting, so a Limit of 10 keeps the first ten rows of the
            // sorted sequence.
            return rules.Limit is { } limit ? picked.Take(limit) : picked;
        }

        // Custom collections show only items that have a membership row for this collection.
        items = items.Where(i =>
            db.CollectionItems.Any(ci => ci.CollectionId == c.Id && ci.ItemId == i.Id)
        );

        // With "custom", items follow their membership row's Order, and ties fall back to
        // SortTitle. Any other value uses the same sort options as smart collections.
        return c.Sort == "custom"
            ? items.OrderBy(i => db.CollectionItems
                  .Where(ci => ci.CollectionId == c.Id && ci.ItemId == i.Id)
                  .Select(ci => ci.Order)
                  .FirstOrDefault())
                .ThenBy(i => i.SortTitle)
            : SmartRules.Sort(items, c.Sort, type);
    }

    /// <summary>
    /// Film-series collections: finds the movies TMDB knows the series for, and keeps
    /// one collection per series in whole. A series below its minimum keeps no
    /// collection; one cleared of its movies loses its own. Returns how many were made.
    /// </summary>
    public async Task<int> SyncSagasAsync(
        Guid? libraryId = null,
        CancellationToken ct = default,
        int maxLookups = 2000
    )
    {
        var options = await settings.GetAsync<MetadataSettings>(ct);
        // With AutoCollections off, nothing is looked up, created or removed.
        if (!options.AutoCollections)
        {
            return 0;
        }

        // The lookup saves its results before returning, so the grouping query below sees series
        // ids found in this run.
        await LookUpSeriesAsync(libraryId, options, maxLookups, ct);

        // For example, a setting of 0 becomes 1 and a setting of 50 becomes 20.
        var min = Math.Clamp(options.CollectionMinItems, 1, 20);
        // The key is the library and series pair, so one series in two libraries yields two sagas.
        // With min 2, a series with one movie has no entry.
        var groups = (
            await db
                .Items.AsNoTracking()
                .Where(i =>
                    i.Type == ItemType.Movie
                    && i.TmdbCollectionId != null
                    && (libraryId == null || i.LibraryId == libraryId)
                )
                .Select(i => new
                {
                    i.Id,
                    i.LibraryId,
                    Series = i.TmdbCollectionId!.Value,
                })
                .ToListAsync(ct)
        )
            .GroupBy(m => (m.LibraryId, m.Series))
            .Where(g => g.Count() >= min)
            .ToDictionary(g => g.Key, g => g.Select(m => m.Id).ToList());

        // Tracked and unfiltered by kind, so this list includes dismissed collections and non-saga
        // collections that carry a series id.
        var all = await db.Collections
            .Where(c => c.TmdbCollectionId != null && (libraryId == null || c.LibraryId == libraryId))
            .ToListAsync(ct);

        // The client is created on first need. If creation returns null, tmdb stays null and the
        // next new saga tries again.
        TmdbClient? tmdb = null;
        var made = 0;
        foreach ((var (lib, series), var ids) in groups)
        {
            var saga = all.FirstOrDefault(c =>
                c.LibraryId == lib && c.TmdbCollectionId == series
            );

            // Dismissed sagas, and collections of another kind holding this series id, keep their
            // membership unchanged.
            if (saga is { Dismissed: true } or { Kind: not CollectionKind.Saga })
            {
                continue;
            }

            if (saga is null)
            {
                var info =
                    tmdb is null && (tmdb = await metadata.CreateTmdbAsync(ct)) is null
                        ? null
                        : await FetchSeriesAsync(tmdb, series, options, ct);

                // A failed fetch or a blank name means no collection is made, and nothing is
                // recorded, so the next sync tries again.
                if (info?.Name is not { Length: > 0 } name)
                {
                    continue;
                }

                saga = new Collection
                {
                    LibraryId = lib,
                    Kind = CollectionKind.Saga,
                    TmdbCollectionId = series,
                    Sort = "release",
                    Name = name,
                    SortTitle = FilenameParser.SortTitle(name),
                    Overview = info.Overview,
                    Poster = info.PosterPath,
                    Backdrop = info.BackdropPath,
                };
                db.Collections.Add(saga);
                all.Add(saga);
                made++;
                logger.LogInformation("Collection {Name} made with {Count} movies", name, ids.Count);
            }

            // For example, existing rows {A,B} and a group of {B,C} removes A and adds C, then
            // saves for this series.
            var have = await db.CollectionItems.Where(h => h.CollectionId == saga.Id).ToListAsync(ct);
            db.CollectionItems.RemoveRange(have.Where(h => !ids.Contains(h.ItemId)));

            db.CollectionItems.AddRange(
                ids.Where(id => have.All(h => h.ItemId != id))
                    .Select(id => new CollectionItem { CollectionId = saga.Id, ItemId = id })
            );
            await db.SaveChangesAsync(ct);
        }

        // Every entry in all has a series id, either from the query's filter or set at creation.
        var gone = all.Where(s =>
                s is { Kind: CollectionKind.Saga, Dismissed: false }
                && !groups.ContainsKey((s.LibraryId, s.TmdbCollectionId!.Value))
            )
            .Select(s => s.Id)
            .ToList();

        if (gone.Count > 0)
        {
            // Membership rows are deleted before their collections. ExecuteDeleteAsync runs
            // directly in the database, outside the tracked changes.
            await db.CollectionItems.Where(ci => gone.Contains(ci.CollectionId)).ExecuteDeleteAsync(ct);
            await db.Collections.Where(c => gone.Contains(c.Id)).ExecuteDeleteAsync(ct);
        }

        return made;
    }

    /// <summary>Looks up the series for the movies not yet checked, one TMDB call each.</summary>
    private async Task LookUpSeriesAsync(
        Guid? libraryId,
        MetadataSettings options,
        int max,
        CancellationToken ct
    )
    {
        // Oldest-added first, capped at max. Movies without a TMDB id are never checked.
        var pending = await db
            .Items.Where(i =>
                i.Type == ItemType.Movie
                && i.TmdbId != null
                && i.SagaCheckedAtUtc == null
                && (libraryId == null || i.LibraryId == libraryId)
            )
            .OrderBy(i => i.AddedAtUtc)
            .Take(max)
            .ToListAsync(ct);

        // With no pending movies or no client, the method returns without saving.
        if (pending.Count == 0 || await metadata.CreateTmdbAsync(ct) is not { } tmdb)
        {
            return;
        }

        var language = MetadataService.TmdbLanguage(options.Language);
        var done = 0;
        foreach (var movie in pending)
        {
            try
            {
                var belongs = await tmdb.GetAsync<TmdbClient.Movie>(
                    $"movie/{movie.TmdbId}",
                    ct,
                    ("language", language)
                );
                // A movie in no series gets null but still a checked time, so it is not looked up
                // again.
                movie.TmdbCollectionId = belongs?.BelongsToCollection?.Id;
                movie.SagaCheckedAtUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
                when ((ex is HttpRequestException or TaskCanceledException or MetadataKeyException)
                    && !ct.IsCancellationRequested)
            {
                // A network, timeout or key error that is not a cancellation stops the whole loop.
                // The failing movie stays unchecked for the next run, and earlier results are kept
                // by the final save.
                logger.LogDebug(ex, "No film series for {Title}", movie.Title);
                break;
            }

            // Progress is saved periodically; 120 pending movies save at 50, at 100, and then at
            // the end.
            if (++done % 50 == 0)
            {
                await db.SaveChangesAsync(ct);
            }

            // Paces the calls, so 2000 lookups spend at least 300 seconds waiting.
            await Task.Delay(150, ct);
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>A film series, with the overview in the viewer's language and English to fill gaps.</summary>
    private async Task<TmdbClient.FilmSeries?> FetchSeriesAsync(
        TmdbClient tmdb,
        int id,
        MetadataSettings options,
        CancellationToken ct
    )
    {
        try
        {
            var language = MetadataService.TmdbLanguage(options.Language);
            var info = await tmdb.GetAsync<TmdbClient.FilmSeries>(
                $"collection/{id}",
                ct,
                ("language", language)
            );

            // The English request happens only when the localized overview is blank and the
            // language is not already en-US.
            if (info is not null
                && string.IsNullOrWhiteSpace(info.Overview)
                && language != "en-US")
            {
                var english = await tmdb.GetAsync<TmdbClient.FilmSeries>(
                    $"collection/{id}",
                    ct,
                    ("language", "en-US")
                );

                // The English overview replaces the blank one even if it is null, and the English
                // name is used only when the localized name is blank.
                info = info with
                {
                    Overview = english?.Overview,
                    Name = string.IsNullOrWhiteSpace(info.Name) ? english?.Name : info.Name,
                };
            }

            return info;
        }
        catch (Exception ex)
            when ((ex is HttpRequestException or TaskCanceledException or MetadataKeyException)
                && !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "Film series {Id} not found", id);
            // Null makes SyncSagasAsync skip this series for now.
            return null;
        }
    }

    /// <summary>Removes collection entries whose items are gone, and collections whose library is gone.</summary>
    public static async Task CleanUpAsync(MarqueeDb db, CancellationToken ct)
    {
        // Membership rows whose item no longer exists are removed first, then collections whose
        // library no longer exists.
        await db.CollectionItems
            .Where(ci => !db.Items.Any(i => i.Id == ci.ItemId))
            .ExecuteDeleteAsync(ct);

        await db.Collections
            .Where(c => !db.Libraries.Any(l => l.Id == c.LibraryId))
            .ExecuteDeleteAsync(ct);
    }
}
