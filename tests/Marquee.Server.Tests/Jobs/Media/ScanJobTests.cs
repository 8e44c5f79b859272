/*
 * Checks what the library scan stored for movies, shows, photos and home videos, reading the
 * database and the API. The primary constructor takes a MediaFixture. As an IClassFixture, one
 * fixture instance is shared by every test of ScanJobTests. The "app" collection keeps these tests
 * from running in parallel with other classes in that collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>The scan as a hosted service over the ffmpeg-made folder, and what it fills in.</summary>
[Collection("app")]
public sealed partial class ScanJobTests(MediaFixture f) : IClassFixture<MediaFixture>
{
    [Fact]
    public async Task ScanMatchesMoviesWithArtworkExtrasSidecarsAndSagas()
    {
        var matrix = await f.ItemAsync(f.Movies, "The Matrix");
        // Match state, metadata id and year are compared as one tuple, so a failure shows all
        // three.
        Assert.Equal((MetadataState.Matched, 603, 1999), (matrix.MetadataState, matrix.TmdbId, matrix.Year));
        Assert.NotNull(matrix.Poster);
        Assert.NotNull(matrix.Logo); // fanart stand-in
        Assert.NotNull(matrix.ImdbRating); // ratings stand-in
        var files = await f.DbAsync(db => db.Files.AsNoTracking().Where(x => x.ItemId == matrix.Id).ToListAsync());
        var file = Assert.Single(files);
        // Duration over 1 s and a width of 160 pixels show the file was probed; ProbeError is the
        // failure message.
        Assert.True(file.DurationSeconds > 1 && file.Width == 160, file.ProbeError);
        Assert.Contains("\"en\"", file.SubtitlesJson); // the sidecar .en.srt
        // A trailer is stored as an Extra item whose ShowId holds the movie's id, so ShowId links
        // extras to their movie as well as episodes to their show.
        var trailer = await f.DbAsync(db => db.Items.AsNoTracking().SingleAsync(i => i.ShowId == matrix.Id && i.Type == ItemType.Extra));
        Assert.Equal(ExtraKind.Trailer, trailer.ExtraKind);

        var saga = await f.DbAsync(db => db.Collections.AsNoTracking().SingleAsync(c => c.Kind == CollectionKind.Saga));
        Assert.Equal(2344, saga.TmdbCollectionId);
        // The saga holds two films, The Matrix and The Matrix Reloaded.
        Assert.Equal(2, await f.DbAsync(db => db.CollectionItems.CountAsync(ci => ci.CollectionId == saga.Id)));
    }

    [Fact]
    public async Task ScanBuildsShowSeasonEpisodes()
    {
        var show = await f.ItemAsync(f.Shows, "Breaking Bad");
        Assert.Equal((MetadataState.Matched, 1396), (show.MetadataState, show.TmdbId));
        var episodes = await f.DbAsync(db => db.Items.AsNoTracking().Where(i => i.ShowId == show.Id && i.Type == ItemType.Episode).OrderBy(i => i.EpisodeNumber).ToListAsync());
        // Episodes are ordered by EpisodeNumber; a missing number would show as 0 and fail the
        // comparison with 1 and 2.
        Assert.Equal([1, 2], episodes.Select(e => e.EpisodeNumber ?? 0));
        Assert.All(episodes, e => Assert.Equal(1, e.SeasonNumber));
        Assert.Equal(["Pilot", "Cat's in the Bag..."], episodes.Select(e => e.Title)); // episode names from the stand-in
        // An episode's ParentId points at its season item, which has its own Season type and
        // "Season 1" title.
        var season = await f.DbAsync(db => db.Items.AsNoTracking().SingleAsync(i => i.Id == episodes[0].ParentId));
        Assert.Equal((ItemType.Season, "Season 1"), (season.Type, season.Title));
        Assert.NotNull(show.Logo); // fanart by TVDB id

        // The scan's subtitle pass: the stand-in has English for episode 1 only; both files are stamped as searched.
        var files = await f.DbAsync(db => db.Files.AsNoTracking().Where(x => x.LibraryId == f.Shows).ToListAsync());
        // Every show file gets a search timestamp, even one where the search found nothing.
        Assert.All(files, x => Assert.NotNull(x.SubtitlesSearchedAtUtc));
        var e1 = files.Single(x => x.ItemId == episodes[0].Id);
        Assert.Contains(LibraryScanner.Deserialize(e1.SubtitlesJson), s => s.Source == "opensubtitles" && s.Language == "en");
        // Episode 2 ends with an empty list, not a missing one, since Deserialize is given its
        // stored SubtitlesJson.
        Assert.Empty(LibraryScanner.Deserialize(files.Single(x => x.ItemId == episodes[1].Id).SubtitlesJson));
    }

    [Fact]
    public async Task ScanMakesPhotoAlbumWithExifAndPlaceAndHomeVideoThumbnails()
    {
        var album = await f.DbAsync(db => db.Items.AsNoTracking().SingleAsync(i => i.LibraryId == f.Photos && i.Type == ItemType.Album));
        Assert.Equal("Holiday", album.Title);
        var photos = await f.DbAsync(db => db.Items.AsNoTracking().Where(i => i.ParentId == album.Id && i.Type == ItemType.Photo).ToListAsync());
        Assert.Equal(2, photos.Count);
        Assert.All(photos, p => Assert.NotNull(p.Poster));
        // Only one of the two photos carries a location, and Single asserts exactly that.
        var canal = photos.Single(p => p.Latitude != null);
        // Latitude is compared to 3 decimal places.
        Assert.Equal(52.3676, canal.Latitude!.Value, 3);
        Assert.Equal(new DateTime(2021, 7, 4), canal.TakenAtUtc?.Date);
        // Place is a name derived from the coordinates, so only "Amsterdam" is required in it.
        Assert.Contains("Amsterdam", canal.Place);

        var page = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/albums/{album.Id}");
        Assert.Equal("Holiday", page.GetProperty("album").GetProperty("title").GetString());
        var pictures = page.GetProperty("pictures").EnumerateArray().ToList();
        Assert.Equal(2, pictures.Count);
        Assert.Contains(pictures, p => p.GetProperty("place").GetString()?.Contains("Amsterdam") == true);
        // A photo id is not an album, so the album route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/albums/{canal.Id}")).StatusCode);
        var view = await f.Admin.GetAsync($"/api/photos/{canal.Id}/view");
        Assert.Equal(HttpStatusCode.OK, view.StatusCode);
        Assert.StartsWith("image/", view.Content.Headers.ContentType?.MediaType);

        var video = await f.DbAsync(db => db.Items.AsNoTracking().SingleAsync(i => i.LibraryId == f.Home && i.Type == ItemType.Video));
        // The home video's poster is a thumbnail made by the scan.
        Assert.NotNull(video.Poster);
    }
}
