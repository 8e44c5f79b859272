/*
 * Fetches JSON from the TMDB v3 API and maps it into nested records. GetAsync builds the request
 * URL from a relative path and query pairs, and sends the key either as a header or as a query
 * parameter. Each send passes through a process-wide semaphore, and a 429 answer is retried. The
 * body is then deserialized with snake-case options into whichever record type the caller picks as
 * T. The records mirror TMDB response shapes for search, details, collections, extras, people and
 * seasons.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Marquee.Server.Media;

/// <summary>
/// Thin read-only client for TMDB v3, built on the shared HttpClient.
/// Images are separate: build URLs from <see cref="ImageBase"/> and the path
/// fragments TMDB returns.
/// </summary>
public sealed class TmdbClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Its prefix decides whether it travels as a Bearer header or as the api_key query parameter.
    /// </summary>
    private readonly string _key;
    public const string ImageBase = "https://image.tmdb.org/t/p/";

    public TmdbClient(HttpClient http, string key)
    {
        _http = http;
        _key = key;
    }

    /// <summary>
    /// Returns the deserialized body, or null on 404. Pairs whose value is null or empty are
    /// dropped, so ("query","Alien"),("year","") yields query=Alien. 401 throws
    /// MetadataKeyException, other failures throw from EnsureSuccessStatusCode, and four 429s in a
    /// row throw HttpRequestException.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path,
        CancellationToken ct, params (string, string)[] query) where T : class
    {
        var qs = string.Join("&", query.Where(p => !string.IsNullOrEmpty(p.Item2))
            .Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2)}"));
        // A key with this prefix goes in the Authorization header. Any other key is appended as
        // api_key, with a leading & only when other parameters exist, e.g. ?query=Alien&api_key=…
        var bearer = _key.StartsWith("eyJ", StringComparison.Ordinal);
        var url = $"https://api.themoviedb.org/3/{path}?{qs}" +
                  (bearer ? "" : $"{(qs.Length > 0 ? "&" : "")}api_key={Uri.EscapeDataString(_key)}");

        // Only a 429 leads to another pass; every other outcome returns or throws on the spot.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Cap the number of requests in flight; the gate is held only for the send.
            HttpResponseMessage res;
            await Gate.WaitAsync(ct);
            try
            {
                // A new message is built per attempt because an HttpRequestMessage cannot be sent
                // twice.
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (bearer) req.Headers.Authorization = new("Bearer", _key);

                res = await _http.SendAsync(req, ct);
            }
            finally { Gate.Release(); }

            // The gate is already released here, so reading and deserializing the body does not
            // hold a slot.
            using (res)
            {
                if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // Honour Retry-After when given, otherwise wait 2s; never less than 1s.
                    var retryAfter = res.Headers.RetryAfter?.Delta?.TotalSeconds;
                    // The delay observes ct, so cancelling during a back-off ends the loop with a
                    // cancellation exception.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, retryAfter ?? 2)), ct);
                    continue;
                }
                // A missing ID comes back as null rather than as an exception.
                if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new MetadataKeyException("tmdb");
                res.EnsureSuccessStatusCode();
                return await res.Content.ReadFromJsonAsync<T>(Json, ct);
            }
        }

        // Reached only after four consecutive 429 responses.
        throw new HttpRequestException("TMDB keeps answering 429 Too Many Requests.");
    }

    // TMDB sends snake_case property names; quoted numbers ("popularity": "12.3")
    // also appear in the wild, so tolerate string-typed numbers.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Static, so the limit of eight concurrent sends is shared by every TmdbClient instance in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(8);

    // ---- Search ------------------------------------------------------------

    // Extra JSON fields are ignored.
    public sealed record SearchResults<T>(List<T> Results);

    /// <summary>
    /// Positional records bind by constructor parameter name under the snake-case policy, e.g.
    /// PosterPath reads poster_path. Fields absent from the JSON leave the parameter at its
    /// default.
    /// </summary>
    public sealed record MovieResult(int Id, string Title, string OriginalTitle,
        string ReleaseDate, double? Popularity, string PosterPath, string Overview);

    public sealed record TvResult(int Id, string Name, string OriginalName,
        string FirstAirDate, double? Popularity, string PosterPath, string Overview);

    /// <summary>
    /// Maps movie_results and tv_results from one response.
    /// </summary>
    public sealed record FindResults(List<MovieResult> MovieResults, List<TvResult> TvResults);

    /// <summary>
    /// Only the name is kept; other fields on these objects are ignored.
    /// </summary>
    public sealed record Genre(string Name);
    public sealed record Company(string Name);

    public sealed record CastMember(
        int Id, string Name, string Character, string ProfilePath, int Order);

    public sealed record Credits(List<CastMember> Cast);

    public sealed record ReleaseDate(string Certification);

    /// <summary>
    /// The explicit name maps iso_3166_1, which the naming policy would not derive from Iso31661.
    /// </summary>
    public sealed record CountryReleases(
        [property: JsonPropertyName("iso_3166_1")] string Iso31661,
        List<ReleaseDate> ReleaseDates);

    public sealed record ReleaseDates(List<CountryReleases> Results);

    public sealed record ContentRating(
        [property: JsonPropertyName("iso_3166_1")] string Iso31661,
        string? Rating);

    public sealed record ContentRatings(List<ContentRating> Results);

    /// <summary>
    /// Both IDs are nullable, so an absent or null value stays null instead of failing.
    /// </summary>
    public sealed record ExternalIds(string? ImdbId, int? TvdbId);

    // ---- Details -----------------------------------------------------------

    public sealed record Movie(
        int Id, string Title, string OriginalTitle, string OriginalLanguage,
        string ReleaseDate, string Overview, string Tagline, int? Runtime,
        List<Genre> Genres, List<Company> ProductionCompanies,
        double? VoteAverage, string PosterPath, string BackdropPath, string ImdbId,
        Credits Credits, ReleaseDates ReleaseDates,
        CollectionRef? BelongsToCollection = null);

    /// <summary>
    /// Filled from a movie's belongs_to_collection; Movie leaves it null when that field is absent
    /// or null.
    /// </summary>
    public sealed record CollectionRef(int Id, string Name, string PosterPath, string BackdropPath);

    // ---- Collections -------------------------------------------------------

    public sealed record CollectionPart(int Id, string ReleaseDate);

    /// <summary>
    /// Parts carry only the ID and release date as a string, so callers order or filter them
    /// without fetching each movie.
    /// </summary>
    public sealed record FilmSeries(
        int Id, string Name, string Overview,
        string PosterPath, string BackdropPath,
        List<CollectionPart> Parts);

    /// <summary>
    /// The TV counterpart of Movie. Here external_ids, credits and content_ratings arrive as nested
    /// objects.
    /// </summary>
    public sealed record Show(
        int Id, string Name, string OriginalName, string OriginalLanguage,
        string FirstAirDate, string Overview, string Tagline,
        List<int> EpisodeRunTime, List<Genre> Genres, List<Company> Networks,
        double? VoteAverage, string PosterPath, string BackdropPath,
        ExternalIds ExternalIds, Credits Credits, ContentRatings ContentRatings);

    // ---- Extras: videos and recommendations ---------------------------------

    public sealed record Video(
        string Key, string Site, string Type, bool Official,
        [property: JsonPropertyName("iso_639_1")] string Language,
        string PublishedAt);

    /// <summary>
    /// Wraps the results array; the same shape repeats for recommendations.
    /// </summary>
    public sealed record Videos(List<Video> Results);

    public sealed record Recommendation(int Id);

    public sealed record Recommendations(List<Recommendation> Results);

    /// <summary>
    /// Extras binds the nested videos and recommendations objects beside the ID.
    /// </summary>
    public sealed record Extras(int Id, Videos Videos, Recommendations Recommendations);

    // ---- Multi-search ------------------------------------------------------

    public sealed record MultiResult(
        int Id, string MediaType, string Title, string Name,
        string ReleaseDate, string FirstAirDate,
        string PosterPath, string BackdropPath, string Overview,
        double? Popularity, string OriginalLanguage = null);

    /// <summary>
    /// Generic page wrapper. Page and TotalPages come from page and total_pages, which lets callers
    /// step through results.
    /// </summary>
    public sealed record ResultPage<T>(
        int Page, int TotalPages, List<T> Results);

    // ---- Browse --------------------------------------------------------------

    public sealed record ShowIds(
        int Id, string Name, string FirstAirDate,
        string PosterPath, string BackdropPath, string Overview,
        ExternalIds ExternalIds,
        string OriginalLanguage = null);

    // ---- People ------------------------------------------------------------

    public sealed record PersonResult(int Id, string Name, double? Popularity);

    /// <summary>
    /// Holds both movie-style and TV-style fields so one list can take both kinds of credit.
    /// Whichever fields a credit lacks stay null.
    /// </summary>
    public sealed record PersonCredit(
        int Id, string MediaType, string Title, string Name,
        string ReleaseDate, string FirstAirDate,
        string PosterPath, string Character, double? Popularity,
        int? EpisodeCount, List<int> GenreIds);

    public sealed record CombinedCredits(List<PersonCredit> Cast);

    /// <summary>
    /// The combined_credits object nests here, so one response yields the biography and the
    /// filmography.
    /// </summary>
    public sealed record PersonDetails(
        int Id, string Name, string Biography,
        string Birthday, string Deathday, string PlaceOfBirth,
        string ProfilePath, CombinedCredits CombinedCredits);

    // ---- Episode & Season details -----------------------------------------

    /// <summary>One episode within a TMDB season. Only the fields we store.</summary>
    public sealed record Episode(
        int EpisodeNumber, string Name, string Overview, string StillPath, string AirDate,
        int? Runtime, double? VoteAverage);

    /// <summary>
    /// One TMDB season including its episodes. Only the fields we store.
    /// </summary>
    public sealed record Season(
        int SeasonNumber, string Name, string Overview, string PosterPath, string AirDate,
        List<Episode> Episodes);
}
