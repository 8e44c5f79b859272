using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>A title's trailers and the titles similar to it.</summary>
public sealed class ExtrasService(MarqueeDb db, MetadataService metadata, SettingsService settings, ILogger<ExtrasService> logger)
{
	/// <summary>How long fetched extras stay fresh.</summary>
	public static readonly TimeSpan Refresh = TimeSpan.FromDays(30);

	/// <summary>
	/// Maximum number of similar titles returned.
	/// </summary>
	public const int MoreLikeThis = 18;

	/// <summary>
	/// The trailer to play, from YouTube only: official ones first, then those in the viewer's language, then in
	/// English. Trailers beat teasers of the same standing, and the newest wins a tie.
	/// </summary>
	public static string? PickTrailer(IEnumerable<TmdbClient.Video>? videos, string language) => videos?
		.Where(v => v.Site == "YouTube" && !string.IsNullOrWhiteSpace(v.Key) && v.Type is "Trailer" or "Teaser")
		.OrderByDescending(v => v.Official).ThenByDescending(v => v.Language == language).ThenByDescending(v => v.Language == "en")
		.ThenByDescending(v => v.Type == "Trailer").ThenByDescending(v => v.PublishedAt)
		.Select(v => v.Key!).FirstOrDefault();

	/// <summary>
	/// Fetches the trailer and TMDb's recommendations of a matched movie or show once they are older than
	/// <see cref="Refresh"/>, and stores them on the item (both the row and the copy passed in). Without a key or a
	/// reachable TMDb the item keeps what it had.
	/// </summary>
	public async Task EnsureAsync(MediaItem item, CancellationToken ct)
	{
		if (item.TmdbId is not int tmdbId || item.Type is not (ItemType.Movie or ItemType.Show)
			|| item.ExtrasCheckedAtUtc > DateTime.UtcNow - Refresh) return;
		var tmdb = await metadata.CreateTmdbAsync(ct);
		if (tmdb is null) return;
		var options = await settings.GetAsync<MetadataSettings>(ct);
		var language = options.Language.Split('-')[0];

		TmdbClient.Extras? extras;
		try
		{
			extras = await tmdb.GetAsync<TmdbClient.Extras>($"{(item.Type == ItemType.Movie ? "movie" : "tv")}/{tmdbId}", ct,
				("language", MetadataService.TmdbLanguage(options.Language)), ("append_to_response", "videos,recommendations"),
				("include_video_language", $"{language},en,null"));
		}
		catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException or MetadataKeyException
									  || e is TaskCanceledException && !ct.IsCancellationRequested)
		{
			logger.LogWarning("Extras of {Title} could not be fetched: {Error}", item.Title, e.Message);
			return;
		}

		var row = await db.Items.FirstOrDefaultAsync(i => i.Id == item.Id, ct);
		if (row is null) return;
		row.TrailerKey = item.TrailerKey = PickTrailer(extras?.Videos?.Results, language);
		row.RelatedTmdbIds = item.RelatedTmdbIds = extras?.Recommendations?.Results.Select(r => r.Id).ToList() ?? [];
		row.ExtrasCheckedAtUtc = item.ExtrasCheckedAtUtc = DateTime.UtcNow;
		await db.SaveChangesAsync(ct);
	}

	/// <summary>
	/// Similar titles the viewer may see, best matches first: TMDb's own recommendations, then other titles of the
	/// same type that share genres — because a recommendation for something that isn't on the server is no use here.
	/// </summary>
	public async Task<List<MediaItem>> MoreLikeThisAsync(MediaItem item, Access access, CancellationToken ct)
	{
		// Every candidate passes the viewer's access filter and shares the item's type.
		var allowed = db.Items.AsNoTracking().AllowedFor(db, access).Where(i => i.Type == item.Type && i.Id != item.Id);
		var result = new List<MediaItem>();

		if (item.RelatedTmdbIds.Count > 0)
		{
			var ids = item.RelatedTmdbIds;
			var related = await allowed.Where(i => i.TmdbId != null && ids.Contains(i.TmdbId.Value)).ToListAsync(ct);
			// Rows come back in no set order, so they are re-sorted into TMDb's order. Recommended
			// IDs not on the server simply don't appear.
			result.AddRange(related.OrderBy(i => ids.IndexOf(i.TmdbId!.Value)));
		}
		if (result.Count < MoreLikeThis && item.Genres.Count > 0)
		{
			var genres = item.Genres;
			var taken = result.Select(r => r.Id).ToHashSet();
			taken.Add(item.Id);
			// Ranking sees at most 400 genre matches, fetched in no set order.
			var sameGenre = await allowed.Where(i => i.Genres.Any(g => genres.Contains(g))).Take(400).ToListAsync(ct);
			// Ranked by the number of shared genres, then by rating, with unrated titles counted
			// as 0. With 5 related titles, at most 13 are added.
			result.AddRange(sameGenre.Where(c => !taken.Contains(c.Id))
					.OrderByDescending(c => c.Genres.Count(genres.Contains)).ThenByDescending(c => c.TmdbRating ?? 0)
					.Take(MoreLikeThis - result.Count));
		}
		// Related titles alone can exceed 18.
		return result.Take(MoreLikeThis).ToList();
	}
}
