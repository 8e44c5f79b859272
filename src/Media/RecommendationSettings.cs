/*
 * Stores recommendation rows per library id and rebuilds them on read. For looks up a library's
 * stored rows and hands them to Normalize, which keeps supported types in stored order, then
 * appends defaults for each supported type still missing.
 */
using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

public sealed class RecommendationSettings : ISettingsSection
{
    public static string Key => "recommendations";
    public Dictionary<Guid, List<RecommendationRow>> Libraries { get; set; } = [];

    public List<RecommendationRow> For(Library library)
    {
        return Normalize(library.Kind, Libraries.GetValueOrDefault(library.Id));
    }

    public static List<RecommendationRow> Normalize(LibraryKind kind, IEnumerable<RecommendationRow>? stored)
    {
        var supported = Supported(kind);
        var defaults = Defaults(kind);
        var rows = new List<RecommendationRow>();
        // A library with no stored entry arrives as null and gets plain defaults.
        foreach (var row in stored ?? [])
        {
            // The first stored row for a type wins; unsupported types and later duplicates are
            // dropped.
            if (!supported.Contains(row.Type) || rows.Any(r => r.Type == row.Type)) continue;
            rows.Add(new RecommendationRow { Type = row.Type, Library = row.Library, Home = row.Home, SharedHome = row.SharedHome });
        }
        // Example: MusicVideos storing only TopInGenre yields TopInGenre, then RecentlyAdded and
        // RecentlyWatched defaults.
        rows.AddRange(defaults.Where(d => rows.All(r => r.Type != d.Type)));
        return rows;
    }

    public static IReadOnlyList<RecommendationType> Supported(LibraryKind kind)
    {
        // Any kind not listed falls through to RecentlyAdded alone.
        return kind switch
        {
            LibraryKind.Movies or LibraryKind.Shows => Enum.GetValues<RecommendationType>(),
            LibraryKind.MusicVideos =>
            [
                RecommendationType.RecentlyAdded,
                RecommendationType.TopInGenre,
                RecommendationType.RecentlyWatched
            ],
            _ => [RecommendationType.RecentlyAdded]
        };
    }

    public static List<RecommendationRow> Defaults(LibraryKind kind)
    {
        // RecentlyWatched starts with Library off; only RecentlyAdded starts with Home and
        // SharedHome on.
        return Supported(kind).Select(t => new RecommendationRow
        {
            Type = t,
            Library = t != RecommendationType.RecentlyWatched,
            Home = t == RecommendationType.RecentlyAdded,
            SharedHome = t == RecommendationType.RecentlyAdded
        }).ToList();
    }
}
