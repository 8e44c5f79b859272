using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Read-only browse surface for the signed-in user: full library, genre
/// browse, person filmography, similar titles, provenance breakdown,
/// search, device-side request submission, and a native add/request for
/// titles not in the library. Every query is
/// filtered to libraries the user can reach and items they can play;
/// admin scope stays in <see cref="LibraryEndpoints"/>.
/// </summary>
public static partial class BrowseEndpoints
{
    /// <summary>
    /// Orders a library query. Sorts the rule engine cannot express
    /// (runtime, resolution, watched) and any reversed order are built
    /// here; everything else defers to <see cref="SmartRules"/>. For shows,
    /// resolution is the best file among their episodes and watched means
    /// no numbered-season episode is left unwatched.
    /// </summary>
    internal static IQueryable<MediaItem> SortLibrary(MarqueeDb db, IQueryable<MediaItem> q,
        string sort, ItemType type, Guid userId, bool reverse)
    {
        // Only reversed orders and the three sorts the rule engine lacks are built here; every
        // other request goes to SmartRules unchanged.
        if (!reverse && sort is not ("runtime" or "resolution" or "watched")) return SmartRules.Sort(q, sort, type);
        // Non-title sorts default to descending (newest, highest, longest first), and reversing
        // flips them to ascending.
        var desc = !reverse;
        bool show = type == ItemType.Show;

        static IQueryable<MediaItem> By<TKey>(IQueryable<MediaItem> source, Expression<Func<MediaItem, TKey>> key, bool descending)
            => descending ? source.OrderByDescending(key) : source.OrderBy(key);

        return sort switch
        {
            "added" => type is ItemType.Show or ItemType.Album
                ? By(q, i => i.LastEpisodeAddedAtUtc ?? i.AddedAtUtc, desc)
                : By(q, i => i.AddedAtUtc, desc),
            "year" => type == ItemType.Album
                ? By(q, i => i.TakenAtUtc, desc)
                : By(q, i => i.Year, desc),
            "rating" => By(q, i => i.ImdbRating ?? i.TmdbRating, desc),
            "runtime" => By(q, i => i.RuntimeMinutes, desc),
            "resolution" => show
                ? By(q, i => db.Files.Where(f => db.Items.Any(e => e.Id == f.ItemId && e.ShowId == i.Id)).Max(f => (int?)f.Height) ?? 0, desc)
                : By(q, i => db.Files.Where(f => f.ItemId == i.Id).Max(f => (int?)f.Height) ?? 0, desc),
            "watched" => show
                ? By(q, i => !db.Items.Any(e => e.Type == ItemType.Episode && e.ShowId == i.Id && e.SeasonNumber > 0 && !db.Progress.Any(p => p.ProfileId == userId && p.ItemId == e.Id && p.Watched)), reverse)
                : By(q, i => db.Progress.Any(p => p.ProfileId == userId && p.ItemId == i.Id && p.Watched), reverse),
            _ => reverse ? q.OrderByDescending(i => i.SortTitle) : q.OrderBy(i => i.SortTitle),
        };
    }

}
