using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>
/// One running program over a small media folder made with ffmpeg: movies (with a trailer and a sidecar
/// subtitle), a show with two episodes sharing an intro, photos in an album (one with a GPS position), home
/// videos. The stand-in keys are saved and the four libraries are created and scanned through the API.
/// </summary>
public sealed class MediaFixture : IAsyncLifetime
{
    /// <summary>
    /// One app and one media folder serve every test that uses this fixture.
    /// </summary>
    public AppFactory App { get; } = new AppFactory();
    public string Root { get; } = Directory.CreateTempSubdirectory("marquee-media-").FullName;
    public HttpClient Admin { get; private set; } = null!;
    public Guid Movies, Shows, Photos, Home;

    public string MoviesFolder => Path.Combine(Root, "movies");

    public async Task InitializeAsync()
    {
        // Media is written before any library exists, so each library's first scan sees all of its
        // files.
        await MakeMediaAsync();
        Admin = await App.AdminAsync();
        var put = await Admin.PutAsJsonAsync("/api/admin/settings/metadata", new
        {
            settings = new { language = "en", country = "US", subtitleLanguages = new[] { "en" }, scanIntervalHours = 0, fanartArtwork = true, openSubtitlesUsername = "tester" },
            tmdbKey = "test-key", omdbKey = "test-key", openSubtitlesKey = "test-key", openSubtitlesPassword = "test-pass", fanartKey = "test-key"
        });
        put.EnsureSuccessStatusCode();
        Movies = await AddLibraryAsync("Films", LibraryKind.Movies, MoviesFolder, fetch: true);
        Shows = await AddLibraryAsync("Series", LibraryKind.Shows, Path.Combine(Root, "shows"), fetch: true, subtitles: true);
        Photos = await AddLibraryAsync("Pictures", LibraryKind.Photos, Path.Combine(Root, "photos"), fetch: false);
        Home = await AddLibraryAsync("Home videos", LibraryKind.OtherVideos, Path.Combine(Root, "home"), fetch: false);
        // All four libraries must be idle before tests run, so no test races a first scan.
        foreach (var id in new[] { Movies, Shows, Photos, Home })
            await WaitIdleAsync(id);
    }

    public async Task DisposeAsync()
    {
        // The app is stopped before its media folder is deleted; an IOException from the delete is
        // ignored.
        App.Dispose();
        await Task.CompletedTask;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public async Task<Guid> AddLibraryAsync(string name, LibraryKind kind, string folder, bool fetch, bool subtitles = false)
    {
        var res = await Admin.PostAsJsonAsync("/api/admin/libraries", new { name, kind, folders = new[] { folder }, fetchMetadata = fetch, fetchSubtitles = subtitles });
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>Waits until the library's scan has run (queued, then back to idle with a summary).</summary>
    public async Task<ScanStatus> WaitIdleAsync(Guid id, DateTime? after = null)
    {
        var scanner = App.Services.GetRequiredService<LibraryScanner>();
        for (var i = 0; i < 600; i++)
        {
            var s = scanner.GetStatus(id);
            // Passing after waits for a scan that finished later than that time. Without it, any
            // finished scan counts. The loop allows 600 × 50 ms = 30 s.
            if (s.Phase == ScanPhase.Idle && s.Last is { } last && last.FinishedAtUtc > (after ?? DateTime.MinValue)) return s;
            await Task.Delay(50);
        }
        throw new TimeoutException($"scan of {id} did not finish: {scanner.GetStatus(id)}");
    }

    public async Task<T> DbAsync<T>(Func<MarqueeDb, Task<T>> read)
    {
        // Each read uses its own scope, so no context or tracked entity outlives the call.
        using var scope = App.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    /// <summary>
    /// FirstAsync throws if the library holds no item with that exact title.
    /// </summary>
    public Task<MediaItem> ItemAsync(Guid library, string title) =>
        DbAsync(db => db.Items.AsNoTracking().FirstAsync(i => i.LibraryId == library && i.Title == title));

    private async Task MakeMediaAsync()
    {
        // ffmpeg encodes one clip, which is copied to every video path; File.Copy throws if a
        // target exists, which the fresh root prevents.
        var clip = Path.Combine(Root, "clip.mkv");
        await FfmpegAsync($"-f lavfi -i testsrc2=d=2:s=160x90 -f lavfi -i sine=d=2 -shortest -c:v libx264 -preset ultrafast -c:a aac \"{clip}\"");
        void Put(params string[] parts)
        {
            var path = Path.Combine([Root, .. parts]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Copy(clip, path);
        }
        Put("movies", "The Matrix (1999)", "The Matrix (1999).mkv");
        Put("movies", "The Matrix (1999)", "The Matrix (1999)-trailer.mkv");
        // The subtitle sits next to the movie with the same base name plus a language part.
        File.WriteAllText(Path.Combine(Root, "movies", "The Matrix (1999)", "The Matrix (1999).en.srt"), "1\n00:00:00,000 --> 00:00:01,000\nWake up\n");
        Put("movies", "The Matrix Reloaded (2003)", "The Matrix Reloaded (2003).mkv");
        Put("movies", "Nothing Like It (1987)", "Nothing Like It (1987).mkv");
        Put("home", "Birthday 2020", "Cake.mkv");

        await EpisodesAsync(Path.Combine(Root, "shows", "Breaking Bad (2008)", "Season 01"), "Breaking.Bad");

        var album = Path.Combine(Root, "photos", "Holiday");
        Directory.CreateDirectory(album);
        var jpg = Path.Combine(Root, "photo.jpg");
        await FfmpegAsync($"-f lavfi -i testsrc2=s=320x240 -frames:v 1 \"{jpg}\"");
        File.WriteAllBytes(Path.Combine(album, "canal.jpg"), Exif.WithGps(File.ReadAllBytes(jpg), 52.3676, 4.9041, "2021:07:04 12:30:00"));
        // The second photo is the same image with no EXIF block.
        File.Copy(jpg, Path.Combine(album, "plain.jpg"));
    }

    /// <summary>
    /// Two 130-second episodes: the same 20 s tune opens both (the intro) and another closes both (the credits); a
    /// different tune plays between.
    /// </summary>
    public static async Task EpisodesAsync(string season, string show)
    {
        Directory.CreateDirectory(season);
        // The pitch is hz × 1.0595^(k mod 12), where k = floor(t × perSecond) × step, so the note
        // changes perSecond times a second. Example: with Tune(262, 3, 5, 20) at t = 0.4, k = 5
        // and the pitch is about 262 × 1.335 ≈ 350 Hz.
        static string Tune(int hz, int perSecond, int step, int seconds) =>
            $"\"aevalsrc='0.5*sin(2*PI*t*{hz}*pow(1.0595,mod(floor(t*{perSecond})*{step},12)))':d={seconds}\"";
        for (var e = 1; e <= 2; e++)
            await FfmpegAsync($"-f lavfi -i color=c=black:s=64x36:d=130 -f lavfi -i {Tune(262, 3, 5, 20)} " +
                $"-f lavfi -i {(e == 1 ? Tune(330, 2, 7, 90) : Tune(200, 5, 3, 90))} -f lavfi -i {Tune(392, 4, 7, 20)} " +
                "-filter_complex \"[1:a][2:a][3:a]concat=n=3:v=0:a=1[a]\" " +
                $"-map 0:v -map \"[a]\" -c:v libx264 -preset ultrafast -c:a aac -shortest \"{Path.Combine(season, $"{show}.S01E0{e}.mkv")}\"");
    }

    public static async Task FfmpegAsync(string args)
    {
        // "-v error" leaves only errors on stderr, and "-y" overwrites an existing output.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { RedirectStandardError = true })!;
        // stderr is read to the end before waiting, so a full pipe cannot block ffmpeg from
        // exiting.
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException(err);
    }
}

/// <summary>Writes a minimal EXIF block (date taken and GPS position) into a JPEG.</summary>
public static class Exif
{
    public static byte[] WithGps(byte[] jpeg, double lat, double lon, string taken)
    {
        // The TIFF block is built big-endian, as the "MM" header declares.
        var t = new List<byte>();
        void U16(int v) { t.Add((byte)(v >> 8)); t.Add((byte)v); }
        void U32(long v) { U16((int)(v >> 16)); U16((int)(v & 0xFFFF)); }
        void Entry(int tag, int type, int count, long value) { U16(tag); U16(type); U32(count); U32(value); }
        // TIFF header, big-endian; IFD0 at 8 with 2 entries (ExifIFD, GPS IFD).
        t.AddRange("MM"u8.ToArray()); U16(42); U32(8);
        // Offsets count from the TIFF header. IFD0 is at 8, the Exif IFD at 8 + 2 + 24 + 4 = 38,
        // and the date at 38 + 18 = 56. The GPS IFD is at 56 + 20 = 76 and its data at 76 + 54 =
        // 130.
        const int ifd0 = 8, exifIfd = ifd0 + 2 + 2 * 12 + 4, date = exifIfd + 2 + 12 + 4, gps = date + 20;
        const int gpsData = gps + 2 + 4 * 12 + 4;
        U16(2); Entry(0x8769, 4, 1, exifIfd); Entry(0x8825, 4, 1, gps); U32(0);
        U16(1); Entry(0x9003, 2, 20, date); U32(0);
        // The date is cut or padded to 19 characters plus a NUL, giving the 20 bytes declared in
        // its entry.
        t.AddRange(System.Text.Encoding.ASCII.GetBytes(taken.PadRight(19)[..19])); t.Add(0);
        U16(4);
        // The references are fixed at N and E, so both coordinates are written as non-negative. A
        // two-byte ASCII value sits left-justified in the four-byte value field, hence the shift
        // by 24. Latitude takes three rationals (24 bytes), so longitude follows at gpsData + 24.
        Entry(1, 2, 2, (long)'N' << 24); Entry(2, 5, 3, gpsData);
        Entry(3, 2, 2, (long)'E' << 24); Entry(4, 5, 3, gpsData + 24); U32(0);
        foreach (var v in new[] { lat, lon })
        {
            // Seconds are stored as thousandths. Example: 52.3676 gives 52°, 22′ and about 3.36″,
            // stored as 3360/1000.
            var deg = (int)v; var min = (int)((v - deg) * 60); var sec = (v - deg - min / 60.0) * 3600;
            U32(deg); U32(1); U32(min); U32(1); U32((long)(sec * 1000)); U32(1000);
        }
        var app1 = new List<byte> { 0xFF, 0xE1 };
        // The APP1 length counts its own two bytes, the six-byte "Exif\0\0" marker and the TIFF
        // block.
        var len = 2 + 6 + t.Count;
        app1.Add((byte)(len >> 8)); app1.Add((byte)len);
        app1.AddRange("Exif\0\0"u8.ToArray()); app1.AddRange(t);
        // The segment goes right after the two-byte start-of-image marker.
        return [.. jpeg[..2], .. app1, .. jpeg[2..]];
    }
}
