/*
 * Runs the library scanner end to end against a temporary folder, a throwaway SQLite file and real
 * clips made by ffmpeg. The constructor registers the scanner and the services around it and
 * creates the schema once. Each test then saves libraries, queues scans through ScanAsync and
 * reads the results back in fresh scopes. Dispose releases the provider before it removes the
 * folder.
 */
using System.Diagnostics;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Media;

/// <summary>The scan job over folders of real (ffmpeg-made) files: walk, placing, probe, sidecars, removal.</summary>
public sealed class LibraryScanTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder for the database,
    /// the data folder and all media, and Dispose removes them together.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("marquee-scan-").FullName;
    private readonly ServiceProvider _services;

    public LibraryScanTests()
    {
        var data = Path.Combine(_root, "data");
        // Pooling=False makes SQLite close connections when a context is disposed, so the database
        // file is not held open when the folder is deleted; the ephemeral data protection keys
        // live only in memory.
        _services = new ServiceCollection()
            .AddLogging()
            .AddHttpClient()
            .AddDbContext<MarqueeDb>(o => o.UseSqlite($"Data Source={Path.Combine(_root, "scan.db")};Pooling=False"))
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddScoped<SettingsService>()
            .AddSingleton(new AppPaths(data))
            .AddSingleton<FfmpegTools>()
            .AddSingleton<MediaProbe>()
            .AddSingleton<NetworkShareConnector>()
            .AddSingleton<LocalArtwork>()
            .AddSingleton<PlaceLookup>()
            .AddScoped<LocalMediaService>()
            .AddSingleton<LibraryScanner>()
            .AddSingleton<Marquee.Server.Playback.StreamSessionManager>()
            .AddSingleton<Marquee.Server.Playback.NowPlaying>()
            .AddSingleton<SegmentDetector>()
            .BuildServiceProvider();
        // MarqueeDb is scoped, so the schema is created through a short-lived scope and not the
        // root provider.
        using var scope = _services.CreateScope();
        scope.ServiceProvider.GetRequiredService<MarqueeDb>().Database.EnsureCreated();
    }

    public void Dispose()
    {
        // The provider is disposed first so its connections are released before the delete; an
        // IOException from the delete is ignored and does not fail the test.
        _services.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void SidecarsBelongOnlyToTheVideoNamedBeforeTheirTags()
    {
        var dir = Path.Combine(_root, "m");
        // Heat 2.fr.srt also starts with Heat, but a space and a 2 follow the name instead of a
        // tag, so only Heat.en.srt belongs to Heat.mkv.
        var subtitles = new Dictionary<string, List<string>> { [dir] = [Path.Combine(dir, "Heat.en.srt"), Path.Combine(dir, "Heat 2.fr.srt")] };
        Assert.Single(LibraryScanner.FindSidecars(Path.Combine(dir, "Heat.mkv"), subtitles));
    }

    [Fact]
    public async Task ScanPlacesFilesProbesThemAndRemovesWhatIsGone()
    {
        var movies = Path.Combine(_root, "movies");
        var shows = Path.Combine(_root, "shows");
        var clip = Path.Combine(_root, "clip.mkv");
        // One short clip is encoded once and copied wherever a video is needed, so every file
        // probes the same way.
        await MakeClipAsync(clip);
        var heat = Path.Combine(movies, "Heat (1995)");
        var season = Path.Combine(shows, "Show Name (2019)", "Season 01");
        Put(clip, Path.Combine(heat, "Heat (1995).mkv"));
        // The trailer suffix makes this an extra of the movie, checked below, and not a second
        // movie.
        Put(clip, Path.Combine(heat, "Heat (1995)-trailer.mkv"));
        Put(clip, Path.Combine(heat, "sample.mkv"));
        Put(clip, Path.Combine(movies, "@eaDir", "Other (2000).mkv"));
        // A forced English SRT sidecar, expected later as a local subtitle with language en and
        // the forced flag.
        File.WriteAllText(Path.Combine(heat, "Heat (1995).en.forced.srt"), "1\n00:00:00,000 --> 00:00:01,000\nHi\n");
        Put(clip, Path.Combine(season, "Show.Name.S01E01.mkv"));
        // A two-episode file, expected later as episode 2 with an end of 3.
        Put(clip, Path.Combine(season, "Show.Name.S01E02-E03.mkv"));
        Put(clip, Path.Combine(shows, "Loose S01E01.mkv"));

        // The second folder never exists, so the scan must report it offline and still process the
        // first one.
        var movieLib = new Library { Name = "Films", Kind = LibraryKind.Movies, FetchMetadata = false, FetchSubtitles = false, Folders = [movies, Path.Combine(_root, "offline")] };
        var showLib = new Library { Name = "Series", Kind = LibraryKind.Shows, FetchMetadata = false, FetchSubtitles = false, Folders = [shows] };
        // The libraries are saved and the scope disposed before any scan, so the scanner reads
        // them from the database.
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            db.Libraries.AddRange(movieLib, showLib);
            await db.SaveChangesAsync();
        }

        var scanner = _services.GetRequiredService<LibraryScanner>();
        // The scanner runs between StartAsync and StopAsync; the finally block stops it even when
        // an assertion fails.
        await scanner.StartAsync(default);
        try
        {
            var first = await ScanAsync(scanner, movieLib.Id);
            // The offline folder is reported; the sample and the NAS folder are skipped.
            Assert.True((first.Added, first.Files) == (2, 2), first.Error);
            Assert.Contains("offline", first.Error);
            // A file directly in the library folder belongs to no show.
            Assert.Equal((2, 2), await ScanAsync(scanner, showLib.Id) is var s ? (s.Added, s.Files) : default);

            using (var scope = _services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                var movie = await db.Items.SingleAsync(i => i.Type == ItemType.Movie);
                Assert.Equal(("Heat", 1995), (movie.Title, movie.Year));
                var extra = await db.Items.SingleAsync(i => i.Type == ItemType.Extra);
                Assert.Equal((movie.Id, ExtraKind.Trailer), (extra.ShowId, extra.ExtraKind));

                // The clip was made as a 320-pixel-wide H.264 video with AAC audio, about one
                // second long, and the probed codec, width, duration and audio tags must match it.
                var file = await db.Files.SingleAsync(f => f.ItemId == movie.Id);
                Assert.NotNull(file.ProbedAtUtc);
                Assert.Null(file.ProbeError);
                Assert.Equal(("h264", 320), (file.VideoCodec, file.Width));
                Assert.True(file.DurationSeconds > 0.5);
                Assert.Contains("aac", file.AudioTags);
                // SubtitlesJson holds a serialized list; exactly one entry must have the local
                // source, so any other entries do not affect the check.
                var subs = LibraryScanner.Deserialize(file.SubtitlesJson);
                var local = Assert.Single(subs, x => x.Source == "local");
                Assert.Equal(("en", true), (local.Language, local.Forced));

                var show = await db.Items.SingleAsync(i => i.Type == ItemType.Show);
                Assert.Equal(("Show Name", 2019), (show.Title, show.Year));
                Assert.NotNull(show.LastEpisodeAddedAtUtc);
                var episodes = await db.Items.Where(i => i.Type == ItemType.Episode).OrderBy(i => i.EpisodeNumber).ToListAsync();
                // Episode 2 takes its range end from the E02-E03 name, while a single episode has
                // a null end.
                Assert.Equal([(1, (int?)null), (2, 3)], episodes.Select(e => (e.EpisodeNumber!.Value, e.EpisodeNumberEnd)));
                Assert.All(episodes, e => Assert.Equal(show.Id, e.ShowId));
            }

            // Files that are gone take their items along; a show left without episodes goes too.
            File.Delete(Path.Combine(heat, "Heat (1995)-trailer.mkv"));
            File.Delete(Path.Combine(season, "Show.Name.S01E01.mkv"));
            // Each rescan reports one removal: the trailer item in the movie library and the first
            // episode in the show library.
            Assert.Equal(1, (await ScanAsync(scanner, movieLib.Id)).Removed);
            Assert.Equal(1, (await ScanAsync(scanner, showLib.Id)).Removed);
            using (var scope = _services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                Assert.False(await db.Items.AnyAsync(i => i.Type == ItemType.Extra));
                Assert.Equal(1, await db.Items.CountAsync(i => i.Type == ItemType.Episode));
            }
            // Deleting the folder takes the last episode, and the check covers every item in the
            // library, the show included.
            Directory.Delete(Path.Combine(shows, "Show Name (2019)"), true);
            await ScanAsync(scanner, showLib.Id);
            using (var scope = _services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
                Assert.False(await db.Items.AnyAsync(i => i.LibraryId == showLib.Id));
            }
        }
        finally
        {
            await scanner.StopAsync(default);
        }
    }

    /// <summary>
    /// Waits for a summary newer than the one present before queueing: the phase must be idle and
    /// Last a different object, because an old summary would pass the idle check at once. It polls
    /// every 50 ms and gives up after one minute.
    /// </summary>
    private static async Task<ScanSummary> ScanAsync(LibraryScanner scanner, Guid id)
    {
        var before = scanner.GetStatus(id).Last;
        scanner.Enqueue(id);
        var until = DateTime.UtcNow.AddMinutes(1);
        while (DateTime.UtcNow < until)
        {
            if (scanner.GetStatus(id) is { Phase: ScanPhase.Idle, Last: { } last } && !ReferenceEquals(last, before)) return last;
            await Task.Delay(50);
        }
        throw new TimeoutException("The scan did not finish.");
    }

    /// <summary>
    /// Copies the clip into place and creates any missing folders first.
    /// </summary>
    private static void Put(string source, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target);
    }

    /// <summary>
    /// Encodes a 320x240 test pattern at 10 fps with a 440 Hz tone as H.264 and AAC, one second
    /// long; ffmpeg must be on the PATH, and each argument goes in separately so nothing needs
    /// quoting.
    /// </summary>
    private static async Task MakeClipAsync(string path)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=10", "-f", "lavfi", "-i",
                     "sine=frequency=440", "-t", "1", "-c:v", "libx264", "-c:a", "aac", "-shortest", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read to the end before waiting for exit so a full pipe cannot stall
        // ffmpeg, and its text becomes the failure message.
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.True(p.ExitCode == 0, err);
    }
}
