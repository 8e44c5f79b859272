using System.Net.Http;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Marquee.Server.Media;

/// <summary>
/// Resolves a cast <em>name</em> to a person, and fetches that person's detail. Names are what movie and
/// show cast lists carry, so this does one TMDB search and takes the most popular matching result.
///
/// A person's biography and credits change rarely, so the finished <see cref="Person"/> is cached per
/// person and language rather than re-shaped per request.
///
/// The credits are also intersected against the library: by TMDB id per media type, and by the person's
/// name in the cast list. That half runs live rather than being baked into the cached person, because
/// the library changes.
/// </summary>
public sealed class PeopleService(
    MarqueeDb db,
    MetadataService metadata,
    SettingsService settings,
    IMemoryCache cache,
    ILogger<PeopleService> logger)
{
    /// <summary>Twelve hours. Filmographies do grow, and a person page with credits that are half a day
    /// old is a defensible thing to have served.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromHours(12);

    /// <summary>
    /// A person by TMDB id, with the biography already fitted to the language and the credits already
    /// filtered to acted films and shows with a title. Null when TMDB has no such person, isn't
    /// configured, or can't be reached.
    ///
    /// Returns <see cref="PeopleService.Person"/> rather than the client's type because the language
    /// fallback is a filmography concern: TMDB's <c>biography</c> is single-language, so the English one
    /// has to be fetched and used when the requested language's is empty — and that decision belongs
    /// here, not re-made by every renderer that wants to show "about".
    /// </summary>
    public async Task<Person?> ByIdAsync(int id, CancellationToken ct)
    {
        // The setting is read before the cache lookup on every call, so the key always follows the
        // current language.
        var lang = MetadataService.TmdbLanguage((await settings.GetAsync<MetadataSettings>(ct)).Language);
        var key = $"person:{id}:{lang}";

        // Only non-null people are ever stored, so a hit is always a full person. The key carries
        // the language, so changing the language setting misses and fetches again.
        if (cache.TryGetValue(key, out Person? cached))
            return cached;

        var tmdb = await metadata.CreateTmdbAsync(ct);
        if (tmdb is null)
            return null;

        TmdbClient.PersonDetails? p;
        try
        {
            p = await tmdb.GetAsync<TmdbClient.PersonDetails>(
                $"person/{id}", ct, ("language", lang), ("append_to_response", "combined_credits"));

            // The biography falls back to English rather than showing nothing.
            if (p is not null && string.IsNullOrWhiteSpace(p.Biography) &&
                !lang.StartsWith("en", StringComparison.Ordinal))
            {
                var en = await tmdb.GetAsync<TmdbClient.PersonDetails>(
                    $"person/{id}", ct, ("language", "en-US"));
                // Only the biography is swapped. Credits and every other field stay from the
                // requested-language response, and the English request asks for no credits. If
                // English is empty or missing too, the biography ends up null.
                p = p with { Biography = en?.Biography };
            }
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or MetadataKeyException) &&
                                   !ct.IsCancellationRequested)
        {
            // Deliberately NOT cached: a flaky network must not mask the person for twelve hours.
            logger.LogDebug(ex, "No TMDB details for person {Id}", id);
            // When the caller's token is cancelled, the filter is false and the exception
            // propagates. A timeout that isn't the caller's cancellation lands here.
            return null;
        }

        // A null from TMDB is also left uncached, so an unknown id is asked for again next time.
        if (p is null)
            return null;

        var person = new Person(p.Id, p.Name, p.Biography, p.Birthday, p.Deathday, p.PlaceOfBirth,
            p.ProfilePath, Credits(p.CombinedCredits));
        // The whole shaped person is cached, credits included. The library match is not.
        cache.Set(key, person, CacheFor);
        return person;
    }

    /// <summary>
    /// A person by NAME, for when the only thing the caller has is what a cast list showed.
    ///
    /// The cast list doesn't carry an id — it carries a name string — so the name is resolved here:
    /// one search, the most popular result whose name matches exactly (ignoring case), or else the
    /// first result. When nothing resolves, the caller still gets a names-only person with no credits.
    /// </summary>
    public async Task<Person?> ByNameAsync(string name, CancellationToken ct)
    {
        // Unlike ByIdAsync, an unconfigured TMDB still gives a names-only person here, never null.
        var tmdb = await metadata.CreateTmdbAsync(ct);
        if (tmdb is null)
            return new Person(null, name, null, null, null, null, null, []);

        try
        {
            var results = await tmdb.GetAsync<TmdbClient.SearchResults<TmdbClient.PersonResult>>(
                "search/person", ct, ("query", name));
            // A null response or an empty result list leaves best null. The fallback takes TMDB's
            // own order, not popularity.
            var best = results?.Results
                .Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Popularity)
                .FirstOrDefault()
                ?? results?.Results.FirstOrDefault();

            // When the detail fetch returns null, the code falls through to the names-only person,
            // which keeps the cast-list spelling of the name.
            if (best is not null && await ByIdAsync(best.Id, ct) is { } person)
                return person;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or MetadataKeyException) &&
                                   !ct.IsCancellationRequested)
        {
            logger.LogDebug(ex, "TMDB person search failed for {Name}", name);
        }

        // TMDB is unreachable or has no match — and the cast strings are held anyway, so the page has
        // something to show. Falling back to names-only here keeps "a person page that can't reach
        // TMDB" a degraded page instead of a broken one.
        return new Person(null, name, null, null, null, null, null, []);
    }

    /// <summary>The person's titles that are in the library and allowed for this viewer, newest first.
    ///
    /// Two ways to match:
    /// <list type="bullet">
    /// <item><description>the item's TMDB id is one of the person's credits. Movie and TV ids share one
    /// number space, so movie credits are matched against movies only and TV credits against shows only;</description></item>
    /// <item><description>the item's cast list carries the person's name. This also covers people
    /// without a person id — a name is all the cast list has, so a name is all that can match.</description></item>
    /// </list>
    /// The match runs here rather than being cached into the person, because the library changes.</summary>
    public async Task<List<MediaItem>> InLibraryAsync(Person person, Access access, CancellationToken ct)
    {
        var movieIds = person.Credits.Where(c => c.MediaType == "movie").Select(c => c.TmdbId).ToList();
        var showIds = person.Credits.Where(c => c.MediaType == "tv").Select(c => c.TmdbId).ToList();

        // The pattern anchors on the full "name" key-value pair of the cast JSON rather than the bare
        // name. LIKE's _ and % are escaped (with !) because a name can contain either.
        var nameNeedle = "%\"name\":" + JsonSerializer.Serialize(person.Name)
            .Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";

        // AgeFilter runs first, so a title this viewer may not see never enters the match. The
        // ternary can send every non-movie to showIds only because the type filter just above
        // leaves movies and shows alone. A names-only person has no credits, so only the cast-name
        // LIKE can match for them.
        return await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, access)
            .Where(i => i.Type == ItemType.Movie || i.Type == ItemType.Show)
            .Where(i =>
                (i.TmdbId != null && (i.Type == ItemType.Movie
                    ? movieIds.Contains(i.TmdbId.Value)
                    : showIds.Contains(i.TmdbId.Value))) ||
                (i.CastJson != null && EF.Functions.Like(i.CastJson, nameNeedle, "!")))
            .OrderByDescending(i => i.Year)
            // A cap well past a realistic filmography, so a runaway match can't render everything.
            .Take(200)
            .ToListAsync(ct);
    }

    /// <summary>TMDB's combined filmography, cast credits only, movies and TV only.
    ///
    /// News, reality and talk shows (genres 10763, 10764, 10767) are appearances, not filmography, and
    /// are dropped, as are credits whose character says the person played themselves.</summary>
    public static List<Credit> Credits(TmdbClient.CombinedCredits? credits)
    {
        // Missing credits or a missing cast list give an empty filmography, not an error.
        var cast = credits?.Cast;
        if (cast is null)
            return [];

        return cast
            .Where(c => c.MediaType is "movie" or "tv")
            .Where(c => c.GenreIds is null || !c.GenreIds.Any(g => g is 10763 or 10764 or 10767))
            .Where(c => c.Character is null || !IsSelf(c.Character))
            // TMDB can list the same title more than once for one person. One row per title: the one
            // with the most episodes.
            .GroupBy(c => (c.MediaType, c.Id))
            .Select(g =>
            {
                // Movies have no episode count and count as 0. OrderByDescending is stable, so on
                // a tie the row TMDB listed first wins.
                var first = g.OrderByDescending(c => c.EpisodeCount ?? 0).First();
                // The year is the first four characters of the date, parsed directly.
                var date = first.ReleaseDate ?? first.FirstAirDate;
                // For example, "2019-05-03" gives 2019. An empty date or one shorter than four
                // digits gives null.
                int? year = date is { Length: >= 4 } && int.TryParse(date.AsSpan(0, 4), out var y) ? y : null;
                // MediaType can't be null here, because only "movie" and "tv" passed the first
                // filter. Movies carry Title and shows carry Name. A title-less row becomes "" and
                // is dropped just below.
                return new Credit(first.Id, first.MediaType!, first.Title ?? first.Name ?? "",
                    year,
                    first.PosterPath,
                    string.IsNullOrWhiteSpace(first.Character) ? null : first.Character,
                    first.Popularity ?? 0);
            })
            .Where(c => c.Title.Length > 0)
            .OrderByDescending(c => c.Year ?? 0)
            .ThenByDescending(c => c.Popularity)
            .ToList();
    }

    /// <summary>TMDB's character strings, checked: "Self", "Self (uncredited)", "Self - Host", "Himself",
    /// "Herself" and "Themselves" are all the same signal — the person presenting themselves, not acting.
    /// Prefix-checked with a boundary so a character named "Selfless Giver" or "Self-Made Man" doesn't trip it.</summary>
    private static bool IsSelf(string character) =>
        character.Equals("Self", StringComparison.OrdinalIgnoreCase) ||
        character.StartsWith("Self ", StringComparison.OrdinalIgnoreCase) ||
        character.StartsWith("Self -", StringComparison.OrdinalIgnoreCase) ||
        character.Equals("Himself", StringComparison.OrdinalIgnoreCase) ||
        character.Equals("Herself", StringComparison.OrdinalIgnoreCase) ||
        character.Equals("Themselves", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A filmography row, shaped for the frontend. The year is taken once, from whichever of the release
    /// or first-air date was present; a null year means the date was missing or unreadable, and the
    /// entry is kept rather than dropped.
    /// </summary>
    public sealed record Credit(
        int TmdbId,
        string MediaType,
        string Title,
        int? Year,
        string? Poster,
        string? Character,
        double Popularity);

    /// <summary>
    /// A person, shaped for the frontend. Its own type rather than the internal client's
    /// <see cref="TmdbClient.PersonDetails"/>. <see cref="Id"/> is null for a names-only person.
    /// </summary>
    public sealed record Person(
        int? Id,
        string Name,
        string? Biography,
        string? Birthday,
        string? Deathday,
        string? PlaceOfBirth,
        string? Profile,
        List<Credit> Credits);
}
