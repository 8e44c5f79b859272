/*
 * Checks that a finished library scan starts intro detection for the episodes it added, without
 * waiting for the detector's hourly pass. The test writes its own episodes under a temporary root
 * and waits until the detector's first pass has gone by. It then adds a shows library over that
 * root and polls the playback info until an Intro segment appears. Dispose deletes the root.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Tests.Jobs.Browse;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>Intro and credits detection for files a scan adds after the detector's first pass.</summary>
[Collection("app")]
public sealed class SegmentJobTests(AppFactory app) : IClassFixture<AppFactory>, IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test class instance, so the library created here sees only the
    /// episodes written below.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("marquee-segments-").FullName;

    /// <summary>
    /// An IOException while deleting is swallowed so cleanup never fails the run; any other
    /// exception still propagates.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    [Fact]
    public async Task A_scan_wakes_the_detector_so_new_episodes_get_their_intro()
    {
        var admin = await app.AdminAsync();
        var started = DateTime.UtcNow;
        await MediaFixture.EpisodesAsync(Path.Combine(_root, "Orbit (2020)", "Season 01"), "Orbit");
        // The detector's first pass runs 30 s after start, over no library yet; then it idles for an hour.
        var wait = started.AddSeconds(35) - DateTime.UtcNow;
        // Skipped when 35 s have already passed since start, for example when other tests ran
        // first.
        if (wait > TimeSpan.Zero) await Task.Delay(wait);

        // Metadata and subtitle fetches are off, so the scan works only from the files and names
        // on disk.
        var res = await admin.PostAsJsonAsync("/api/admin/libraries", new { name = "Orbit", kind = LibraryKind.Shows, folders = new[] { _root }, fetchMetadata = false, fetchSubtitles = false });
        var library = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        await Listen.ListenJobHelpers.ScannedAsync(app, library);
        var episode = await app.DbAsync(db => db.Items.AsNoTracking().FirstAsync(i => i.LibraryId == library && i.Type == ItemType.Episode));

        var intro = false;
        // Polls every 500 ms for up to 60 s and stops at the first Intro segment on the episode's
        // first file.
        for (var end = DateTime.UtcNow.AddSeconds(60); !intro && DateTime.UtcNow < end; await Task.Delay(500))
        {
            var info = await admin.GetFromJsonAsync<JsonElement>($"/api/items/{episode.Id}/playback-info");
            intro = info.GetProperty("files")[0].GetProperty("segments").EnumerateArray().Any(s => s.GetProperty("kind").GetString() == "Intro");
        }
        Assert.True(intro);
    }
}
