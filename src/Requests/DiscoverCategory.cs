using System;
using System.Collections.Generic;
using System.Linq;

namespace Marquee.Server.Requests
{
    /// <summary>
    /// One kind of list: a TMDb ranking (trending, popular, new, top rated or upcoming),
    /// a media type and optional original languages, kept up to MaxItems titles.
    /// </summary>
    public sealed class DiscoverCategory
    {
        /// The TMDb lists a category can be built from.
        public enum DiscoverSource {
            /// TMDb's /trending/{type}/week.
            Trending,
            /// /discover/{type} sorted by popularity.
            Popular,
            /// /discover/{type} sorted by release date (first_air_date for series)
            /// descending, up to and including today.
            New,
            /// /discover/{type} sorted by vote average, with at least 100 votes.
            TopRated,
            /// /discover/{type} sorted by popularity, released after today.
            Upcoming,
        }

        public const int MinItems = 20;
        public const int MostItems = 1000;
        /// Dutch label; null when the category has none.
        public string NameNl { get; set; }
        public DiscoverSource Source { get; set; }
        /// Empty = any language; otherwise two-letter ISO 639-1 codes ("nl", "en"),
        /// OR'd together.
        public List<string> Languages { get; set; } = new List<string>();
        /// How many titles the category keeps at most.
        public int MaxItems { get; set; } = 300;
        /// Minimum vote count; 0 = no floor.
        public int MinVotes { get; set; } = 0;
        /// <summary>
        /// The first 8 hex digits of a new GUID.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        public string Name { get; set; } = "";
        /// "movie" or "tv".
        public string MediaType { get; set; } = "movie";
        public bool Enabled { get; set; } = true;

        /// The built-in seven categories.
        public static List<DiscoverCategory> Defaults() => new()
        {
            new DiscoverCategory { Id = "trending-movies",
                Name = "Trending movies",
                NameNl = "Trending films",
                MediaType = "movie", Source = DiscoverSource.Trending,
                Languages = [ "nl", "en" ] },
            new DiscoverCategory { Id = "new-movies",
                Name = "New movies",
                NameNl = "Nieuwe films",
                MediaType = "movie", Source = DiscoverSource.New,
                Languages = [ "nl", "en" ], MinVotes = 5 },
            new DiscoverCategory { Id = "trending-tv",
                Name = "Trending series",
                NameNl = "Trending series",
                MediaType = "tv",    Source = DiscoverSource.Trending,
                Languages = [ "nl", "en" ] },
            new DiscoverCategory { Id = "new-tv",
                Name = "New series",
                NameNl = "Nieuwe series",
                MediaType = "tv",    Source = DiscoverSource.New,
                Languages = [ "nl", "en" ], MinVotes = 5 },
            new DiscoverCategory { Id = "dutch-movies",
                Name = "Dutch movies",
                NameNl = "Nederlandse films",
                MediaType = "movie", Source = DiscoverSource.Popular,
                Languages = [ "nl" ], MinVotes = 5 },
            new DiscoverCategory { Id = "dutch-tv",
                Name = "Dutch series",
                NameNl = "Nederlandse series",
                MediaType = "tv",    Source = DiscoverSource.Popular,
                Languages = [ "nl" ], MinVotes = 2 },
            new DiscoverCategory { Id = "upcoming-movies",
                Name = "Coming soon",
                NameNl = "Binnenkort",
                MediaType = "movie", Source = DiscoverSource.Upcoming,
                Languages = [ "nl", "en" ], MaxItems = 100 },
        };

        // Normalizes an admin's list: 30 categories at most, two-letter lowercase
        // language codes, clamped limits and unique ids.
        public static List<DiscoverCategory> Sanitize(IEnumerable<DiscoverCategory> list) {
            List<DiscoverCategory> kept = new();
            HashSet<string> seen = new();
            // A null list yields an empty result. Entries are changed in place, so the caller's
            // objects are modified.
            foreach (DiscoverCategory d in list ?? Enumerable.Empty<DiscoverCategory>()) {
                // Any value other than "tv" becomes "movie".
                d.MediaType = d.MediaType == "tv" ? "tv" : "movie";
                // Trims, then cuts to 60 characters; a blank name falls back to a label for the
                // media type.
                d.Name = string.IsNullOrWhiteSpace(d.Name) ? (d.MediaType == "tv" ? "Series" : "Movies") : d.Name.Trim()[..Math.Min(d.Name.Trim().Length, 60)];
                d.NameNl = string.IsNullOrWhiteSpace(d.NameNl) ? null : d.NameNl.Trim()[..Math.Min(d.NameNl.Trim().Length, 60)];
                d.Languages = (d.Languages ?? new List<string>()).Select(l => l.Trim().ToLowerInvariant())
                    .Where(l => l.Length == 2 && l.All(char.IsAsciiLetterLower)).Distinct().Take(20).ToList();
                // For example, 5 becomes 20 and 5000 becomes 1000.
                d.MaxItems = Math.Clamp(d.MaxItems, MinItems, MostItems);
                d.MinVotes = Math.Clamp(d.MinVotes, 0, 10000);
                // seen.Add runs only for a non-blank id of at most 40 characters, so a blank,
                // overlong or repeated id gets a fresh 8-character one and the first holder keeps
                // the original.
                d.Id = string.IsNullOrWhiteSpace(d.Id) || d.Id.Length > 40 || !seen.Add(d.Id) ? Guid.NewGuid().ToString("N")[..8] : d.Id;
                // Records a newly generated id too, so a later entry reusing it is also renamed;
                // for a kept id this is a no-op.
                seen.Add(d.Id);
                kept.Add(d);
                // Entries past the 30th are dropped without being normalized.
                if (kept.Count >= 30) break;
            }
            return kept;
        }

        /// The TMDb path and query for page `page` of this category. Trending uses
        /// /trending/{type}/week and reports whether languages still need filtering;
        /// every other source uses /discover/{type} with the languages in the query.
        public (string path, List<(string k, string v)> query, bool filterLanguages) TmdbQuery(int page, DateOnly today, string language) {
            // Invariant culture keeps the date format the same whatever the server's culture is.
            string Day(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            List<(string k, string v)> query = new()
            {
                ("language", language),
                ("page", page.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            };
            if (Source == DiscoverSource.Trending)
                return ("trending/" + MediaType + "/week", query, Languages.Count > 0);
            bool movie = MediaType == "movie";
            string dateField = movie ? "primary_release_date" : "first_air_date";
            query.Add(("include_adult", "false"));
            // In TMDb a '|' means OR, so ["nl", "en"] becomes "nl|en".
            if (Languages.Count > 0) query.Add(("with_original_language", string.Join('|', Languages)));
            int floor = MinVotes;
            switch (Source) {
                case DiscoverSource.Popular:
                    query.Add(("sort_by", "popularity.desc"));
                    break;
                case DiscoverSource.New:
                    query.Add(("sort_by", dateField + ".desc"));
                    query.Add((dateField + ".lte", Day(today)));
                    break;
                case DiscoverSource.TopRated:
                    query.Add(("sort_by", "vote_average.desc"));
                    // Top rated needs at least 100 votes: MinVotes 5 becomes 100, and 250 stays
                    // 250.
                    floor = Math.Max(floor, 100);
                    break;
                case DiscoverSource.Upcoming:
                    query.Add(("sort_by", "popularity.desc"));
                    // Starts tomorrow, so a title released today appears under New (.lte today)
                    // and not also here.
                    query.Add((dateField + ".gte", Day(today.AddDays(1))));
                    break;
            }
            // A floor of 0 leaves the parameter out entirely.
            if (floor > 0) query.Add(("vote_count.gte", floor.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return ("discover/" + MediaType, query, false);
        }
    }
}
