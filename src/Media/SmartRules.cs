/*
 * Stores a smart collection's rule set and turns it into database queries. Parse and ToJson both
 * pass through Normalized, so blank values are dropped and out-of-range values are clamped before
 * the rules are used or stored. Apply narrows a caller-supplied item query one predicate at a
 * time. FilterFiles builds the media-file conditions, which are matched back to items directly or,
 * for shows, through their episodes. Sort then orders the result by a named key.
 */
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// JSON rule set for a smart collection. Each populated field
/// ANDs a filter onto the candidate set (all items of that collection's
/// kind in the library). Unknown or empty keys are ignored, so the schema
/// can grow without migrating stored rules.
/// </summary>
public sealed record SmartRules
{
    public List<string> Genres { get; init; } = new();

    public List<string> ExcludeGenres { get; init; } = new();

    public int? YearFrom { get; init; }

    public int? YearTo { get; init; }

    public double? MinRating { get; init; }

    public int? MaxAge { get; init; }

    public int? AddedDays { get; init; }

    public string? Studio { get; init; }

    public string? Person { get; init; }

    public string? Watched { get; init; }

    public string? Resolution { get; init; }

    public string? Codec { get; init; }

    public string? Hdr { get; init; }

    public string? Audio { get; init; }

    public int? Limit { get; init; }

    public bool IsEmpty =>
        Genres.Count == 0 &&
        ExcludeGenres.Count == 0 &&
        YearFrom is null &&
        YearTo is null &&
        MinRating is null &&
        MaxAge is null &&
        AddedDays is null &&
        string.IsNullOrWhiteSpace(Studio) &&
        string.IsNullOrWhiteSpace(Person) &&
        string.IsNullOrEmpty(Watched) &&
        string.IsNullOrEmpty(Resolution) &&
        string.IsNullOrEmpty(Codec) &&
        string.IsNullOrEmpty(Hdr) &&
        string.IsNullOrEmpty(Audio);

    /// <summary>
    /// Trim, dedup and clamp into range. Applied on
    /// save and before apply, so stored rules are always canonical
    /// and the preview matches what the collection will produce.
    /// </summary>
    public SmartRules Normalized()
    {
        // Distinct is case-sensitive, so "Drama" and "drama" both survive; the 20-entry cap
        // applies after dedup. Years outside 1870–2200 are pulled to the nearest bound, e.g. 1850
        // becomes 1870. MinRating, AddedDays and Limit of zero or less become null, so they filter
        // nothing; AddedDays 5000 becomes 3650 and Limit 800 becomes 500. Any Watched value other
        // than the two recognised ones is discarded.
        var n = this with
        {
            Genres = Genres.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim())
                .Distinct().Take(20).ToList(),
            ExcludeGenres = ExcludeGenres.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim())
                .Distinct().Take(20).ToList(),
            YearFrom = YearFrom is { } f ? Math.Clamp(f, 1870, 2200) : null,
            YearTo = YearTo is { } t ? Math.Clamp(t, 1870, 2200) : null,
            MinRating = MinRating is > 0 and var r ? Math.Clamp(r, 0, 10) : null,
            MaxAge = MaxAge is { } a ? Math.Clamp(a, 0, 21) : null,
            AddedDays = AddedDays is > 0 and var d ? Math.Min(d, 3650) : null,
            Studio = string.IsNullOrWhiteSpace(Studio) ? null : Studio.Trim()[..Math.Min(Studio.Trim().Length, 100)],
            Person = string.IsNullOrWhiteSpace(Person) ? null : Person.Trim()[..Math.Min(Person.Trim().Length, 100)],
            Watched = Watched is "unwatched" or "inprogress" ? Watched : null,
            Resolution = string.IsNullOrEmpty(Resolution) ? null : Resolution,
            Codec = string.IsNullOrEmpty(Codec) ? null : Codec,
            Hdr = string.IsNullOrEmpty(Hdr) ? null : Hdr,
            Audio = string.IsNullOrEmpty(Audio) ? null : Audio,
            Limit = Limit is > 0 and var x ? Math.Min(x, 500) : null,
        };
        return n;
    }

    /// <summary>
    /// Returns null both when the text is blank or malformed and when the JSON is the literal null,
    /// so callers cannot tell "no rules" from "unreadable rules".
    /// </summary>
    public static SmartRules? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Parsed rules are normalized immediately, so Apply never sees unclamped values from
            // stored JSON.
            return System.Text.Json.JsonSerializer.Deserialize<SmartRules>(json, LibraryScanner.Json)?.Normalized();
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes the normalized copy, so parsing this output and serializing it again yields the
    /// same text.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(Normalized(), LibraryScanner.Json);

    /// <summary>
    /// Filter a base query (items of one kind in one library, min-age
    /// applied) by these rules. Watched-state predicates cross tables, so
    /// they compose against the profile's PlaybackProgress.
    /// </summary>
    public IQueryable<MediaItem> Apply(
        IQueryable<MediaItem> q, Data.MarqueeDb db, Guid libraryId, Data.ItemType type, Guid profileId)
    {
        // Each block below reassigns q, so every populated rule ANDs another Where onto the query.
        // Within Genres, a single matching genre is enough.
        if (Genres.Count > 0)
        {
            var any = Genres;
            q = q.Where(i => i.Genres.Any(g => any.Contains(g)));
        }
        if (ExcludeGenres.Count > 0)
        {
            var none = ExcludeGenres;
            // An item is dropped if it carries any excluded genre, even when it also matches an
            // included one.
            q = q.Where(i => !i.Genres.Any(g => none.Contains(g)));
        }
        if (YearFrom is { } from) q = q.Where(i => i.Year >= from);
        if (YearTo is { } to) q = q.Where(i => i.Year <= to);
        // The IMDb rating is preferred and TMDb is used only when it is missing; an item with
        // neither rating fails the comparison and is excluded.
        if (MinRating is { } min) q = q.Where(i => (i.ImdbRating ?? i.TmdbRating) >= min);
        // Items with no content rating or no computed minimum age are excluded rather than treated
        // as suitable for all ages.
        if (MaxAge is { } age) q = q.Where(i => i.ContentRating != null && i.MinAge != null && i.MinAge <= age);
        if (AddedDays is { } days)
        {
            // The cutoff is fixed once from the current UTC time, e.g. AddedDays 30 keeps items
            // added in the last 30 days up to now.
            var since = DateTime.UtcNow.AddDays(-days);
            // "Added" means shows got new episodes, not the show row.
            q = type is Data.ItemType.Show or Data.ItemType.Album
                ? q.Where(i => (i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc) >= since)
                : q.Where(i => i.AddedAtUtc >= since);
        }
        if (Studio is { } studio)
        {
            // The escaped text is wrapped in % so the studio name matches as a substring anywhere
            // in the field.
            var pattern = $"%{Escape(studio)}%";
            q = q.Where(i => i.Studio != null && EF.Functions.Like(i.Studio, pattern, @"!"));
        }
        // Cast is a JSON array: find items naming the person. The snippet
        // keeps the field's exact serialized shape; a misshapen record just
        // misses the filter.
        if (Person is { } person)
        {
            // Serializing the name adds quotes and JSON escapes before LIKE escaping. For example,
            // A_B becomes "A_B", then "A!_B", giving the pattern %"name":"A!_B"%. That pattern
            // matches only when the name sits right after a name key with no space.
            var pattern = $"%\"name\":{Escape(System.Text.Json.JsonSerializer.Serialize(person))}%";
            q = q.Where(i => i.CastJson != null && EF.Functions.Like(i.CastJson, pattern, @"!"));
        }

        // Probe predicates are set operations; Any() compiles to EXISTS.
        var files = FilterFiles(db.Files.AsNoTracking().Where(f => f.LibraryId == libraryId));
        // For shows, the file rules match when any episode of the show has a matching file. Other
        // kinds need a matching file attached to the item itself.
        if (files != null)
        {
            q = type == Data.ItemType.Show
                ? q.Where(i => files.Any(f => db.Items.Any(e => e.Id == f.ItemId && e.ShowId == i.Id && e.Type == Data.ItemType.Episode)))
                : q.Where(i => files.Any(f => f.ItemId == i.Id));
        }

        // For a show, "unwatched" means at least one episode lacks a watched progress row for this
        // profile, so partly watched shows still qualify. For other kinds it means the item itself
        // has no watched row.
        if (Watched == "unwatched")
        {
            q = type == Data.ItemType.Show
                ? q.Where(i => db.Items.Any(e => e.ShowId == i.Id && e.Type == Data.ItemType.Episode
                                                 && !db.Progress.Any(p => p.ProfileId == profileId
                                                                          && p.ItemId == e.Id && p.Watched)))
                : q.Where(i => !db.Progress.Any(p => p.ProfileId == profileId
                                                     && p.ItemId == i.Id && p.Watched));
        }
        else if (Watched == "inprogress")
        {
            // A show counts as in progress when some episode has any progress row and some episode
            // is not yet watched. Other items need a progress row at 60 seconds or more, so a
            // brief accidental start does not count.
            q = type == Data.ItemType.Show
                ? q.Where(i => db.Items.Any(e => e.ShowId == i.Id && e.Type == Data.ItemType.Episode
                                                 && db.Progress.Any(p => p.ProfileId == profileId
                                                                         && p.ItemId == e.Id))
                               && db.Items.Any(e => e.ShowId == i.Id && e.Type == Data.ItemType.Episode
                                                    && !db.Progress.Any(p => p.ProfileId == profileId
                                                                             && p.ItemId == e.Id && p.Watched)))
                : q.Where(i => db.Progress.Any(p => p.ProfileId == profileId
                                                    && p.ItemId == i.Id
                                                    && p.PositionSeconds >= 60));
        }

        return q;
    }

    /// <summary>
    /// Escape LIKE wildcards for a literal match, using '!' as the
    /// ESCAPE character.
    /// </summary>
    private static string Escape(string s) => s
        .Replace("!", "!!")
        .Replace("%", "!%")
        .Replace("_", "!_");

    /// <summary>
    /// The probe predicates, as one probe row's equivalent. Null means
    /// no probe filter is requested, so the caller skips the lookup.
    /// </summary>
    private IQueryable<MediaFile>? FilterFiles(IQueryable<MediaFile> f)
    {
        // Tracks whether any probe rule was applied, so that an unfiltered file query is never
        // returned.
        var any = false;
        switch (Resolution)
        {
            case "4k":
                // The tiers use width OR height, so cropped or portrait frames still land in a
                // tier. A 1920×800 file is 1080p, a 1280×720 file is 720p, and a 3840×1600 file is
                // 4k.
                f = f.Where(x => x.Width >= 3200 || x.Height >= 2000);
                any = true;
                break;
            case "1080p":
                f = f.Where(x => x.Width >= 1800 || x.Height >= 1000)
                    .Where(x => !(x.Width >= 3200 || x.Height >= 2000));
                any = true;
                break;
            case "720p":
                f = f.Where(x => x.Width >= 1200 || x.Height >= 700)
                    .Where(x => !(x.Width >= 1800 || x.Height >= 1000));
                any = true;
                break;
            case "sd":
                f = f.Where(x => x.Width < 1200 && x.Height < 700);
                any = true;
                break;
        }
        if (Codec is { } codec)
        {
            f = f.Where(x => x.VideoCodec == codec);
            any = true;
        }
        if (Hdr == "hdr")
        {
            // "hdr" accepts any recorded dynamic range other than SDR, including DV, while "dv"
            // accepts only DV. Files with no recorded range match neither.
            f = f.Where(x => x.DynamicRange != null && x.DynamicRange != "SDR");
            any = true;
        }
        else if (Hdr == "dv")
        {
            f = f.Where(x => x.DynamicRange == "DV");
            any = true;
        }
        if (Audio is { } audio)
        {
            f = f.Where(x => x.AudioTags.Contains(audio));
            any = true;
        }
        return any ? f : null;
    }

    /// <summary>
    /// An unrecognised or null sort key falls back to ordering by sort title.
    /// </summary>
    public static IQueryable<MediaItem> Sort(IQueryable<MediaItem> q, string? sort, Data.ItemType type)
    {
        // For "release", a missing year counts as 9999, so undated items come after dated ones.
        // "year" orders albums by their taken date instead of Year.
        return sort switch
        {
            "added" => type == Data.ItemType.Show || type == Data.ItemType.Album
                ? q.OrderByDescending(i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc)
                : q.OrderByDescending(i => i.AddedAtUtc),
            "year" => type == Data.ItemType.Album
                ? q.OrderByDescending(i => i.TakenAtUtc).ThenBy(i => i.SortTitle)
                : q.OrderByDescending(i => i.Year).ThenBy(i => i.SortTitle),
            "release" => q.OrderBy(i => i.Year ?? 9999).ThenBy(i => i.ReleaseDate).ThenBy(i => i.SortTitle),
            "rating" => q.OrderByDescending(i => i.ImdbRating ?? i.TmdbRating).ThenBy(i => i.SortTitle),
            _ => q.OrderBy(i => i.SortTitle),
        };
    }
}
