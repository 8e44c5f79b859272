/*
 * Provides the shared test media and the loopback app fixture. PlaybackMedia makes the clip and
 * its SRT with ffmpeg on first use of Clip or Srt, in a temp folder removed at process exit.
 * AddMovieAsync stores a movie and its file row as a scan would, giving each movie its own copy of
 * the clip. Caps builds the client capabilities the playback planner reads. KestrelApp picks a
 * free loopback port, writes it into server.json in a fresh data folder passed to the base
 * factory, reads it back and serves over a real Kestrel listener with SsdpAdvertiser removed.
 */
using System.Diagnostics;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Playback;

/// <summary>A 3 s test clip (H.264 + AAC in MP4, two chapters) with an SRT beside it, made once per run with ffmpeg.</summary>
public static class PlaybackMedia
{
    /// <summary>
    /// The default Lazy is thread-safe, so ffmpeg runs at most once per process even when tests
    /// start in parallel.
    /// </summary>
    private static readonly Lazy<string> Folder = new(Make);
    public static string Clip => Path.Combine(Folder.Value, "clip.mp4");
    public static string Srt => Path.Combine(Folder.Value, "clip.srt");

    private static string Make()
    {
        var dir = Directory.CreateTempSubdirectory("marquee-play-").FullName;
        // Cleanup runs at process exit, and an IOException there is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
        // Chapter times use a 1/1000 time base: Opening spans 0-1500 ms and Ending spans 1500-3000
        // ms, splitting the 3 s clip.
        File.WriteAllText(Path.Combine(dir, "chapters.txt"),
            ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=1500\ntitle=Opening\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=1500\nEND=3000\ntitle=Ending\n");
        // One cue from 1 s to 2 s; the tests expect it shifted or unchanged.
        File.WriteAllText(Path.Combine(dir, "clip.srt"), "1\n00:00:01,000 --> 00:00:02,000\nHello there\n");
        // Input 0 is a 3 s 320x240 25 fps test pattern, input 1 a 3 s sine tone, and input 2 the
        // metadata file supplying chapters. -g 25 puts a keyframe every second.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg",
            ["-hide_banner", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=d=3:s=320x240:r=25", "-f", "lavfi", "-i", "sine=d=3",
             "-i", Path.Combine(dir, "chapters.txt"), "-map", "0:v", "-map", "1:a", "-map_metadata", "2", "-map_chapters", "2",
             "-c:v", "libx264", "-g", "25", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", Path.Combine(dir, "clip.mp4")])
            { RedirectStandardError = true })!;
        // stderr is read to the end before waiting, so a full pipe cannot stall ffmpeg; on a
        // non-zero exit its output becomes the exception message.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(err);
        return dir;
    }

    /// <summary>
    /// Built anew on each read with the sidecar's path; tests compare its Key with what the server
    /// reports.
    /// </summary>
    public static SubtitleStream SrtTrack => new(-1, "subrip", "en", null, false, false, false, Srt, "local");

    /// <summary>Adds a movie with the clip as its file, as a scan would have stored it; returns (item, file).</summary>
    public static async Task<(Guid Item, Guid File)> AddMovieAsync(AppFactory app, string title = "Clip", string? poster = null)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        // Uses the first library if one exists; otherwise it creates "Films", rooted at the clip
        // folder.
        var lib = db.Libraries.FirstOrDefault() ?? db.Libraries.Add(new Library { Name = "Films", Kind = LibraryKind.Movies, Folders = [Folder.Value] }).Entity;
        var item = new MediaItem { LibraryId = lib.Id, Type = ItemType.Movie, Title = title, SortTitle = title.ToLowerInvariant(), Poster = poster };
        // Paths are unique per file row: each movie gets its own copy of the clip.
        var path = Path.Combine(Folder.Value, item.Id.ToString("N") + ".mp4");
        File.Copy(Clip, path);
        // These fields describe the generated clip: 3 s, 320x240, H.264 video, and one AAC stream
        // at index 1.
        var file = new MediaFile
        {
            ItemId = item.Id, LibraryId = lib.Id, Path = path, Size = new FileInfo(Clip).Length, Container = "mov,mp4,m4a,3gp,3g2,mj2",
            DurationSeconds = 3, Width = 320, Height = 240, Bitrate = 400_000, VideoCodec = "h264", DynamicRange = "SDR", BitDepth = 8,
            AudioJson = JsonSerializer.Serialize(new List<AudioStream> { new(1, "aac", "en", null, 1, "mono", true, 69_000, "LC") }, LibraryScanner.Json),
            SubtitlesJson = JsonSerializer.Serialize(new List<SubtitleStream> { SrtTrack }, LibraryScanner.Json),
            ProbedAtUtc = DateTime.UtcNow,
        };
        db.Items.Add(item);
        db.Files.Add(file);
        await db.SaveChangesAsync();
        return (item.Id, file.Id);
    }

    /// <summary>
    /// The defaults (h264, aac, mp4) match the clip, so they lead to direct play; narrowing video
    /// or containers forces a transcode or remux.
    /// </summary>
    public static object Caps(string[]? video = null, string[]? containers = null) => new
    {
        videoCodecs = video ?? ["h264"], audioCodecs = new[] { "aac" }, containers = containers ?? ["mp4"],
    };
}

/// <summary>
/// The program on a real loopback Kestrel listener (a free port, 127.0.0.1 only, from server.json), for jobs where an
/// outside device fetches URLs the server hands it (the renderer stand-in). Clients talk to that listener.
/// </summary>
public sealed class KestrelApp : AppFactory
{
    /// <summary>
    /// Prepare runs before the base constructor, so server.json exists when the factory reads its
    /// data folder.
    /// </summary>
    public KestrelApp() : base(Prepare())
    {
        // The port is read back from server.json, since Prepare is static and cannot set the
        // property.
        Port = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataFolder, "server.json"))).RootElement.GetProperty("port").GetInt32();
        UseKestrel();
        StartServer();
    }

    /// <summary>As AppFactory.Client, pointed at the listener.</summary>
    public new HttpClient Client()
    {
        // Cookies are kept, so a login on this client carries over to later requests.
        var client = CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions
            { HandleCookies = true, BaseAddress = new Uri($"http://127.0.0.1:{Port}") });
        // Every request carries the ApiRequestGuard header, set to "1".
        client.DefaultRequestHeaders.Add(Marquee.Server.Infrastructure.ApiRequestGuard.HeaderName, "1");
        return client;
    }

    /// <summary>As AppFactory.AdminAsync, through the listener.</summary>
    public new async Task<HttpClient> AdminAsync()
    {
        var client = Client();
        var status = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<JsonElement>(client, "/api/setup/status");
        // The first call on a fresh data folder runs setup to create the admin; later calls log
        // in.
        var res = status.GetProperty("needsSetup").GetBoolean()
            ? await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(client, "/api/setup", new { username = "admin", password = Password, email = "admin@example.test" })
            : await System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(client, "/api/auth/login", new { username = "admin", password = Password });
        res.EnsureSuccessStatusCode();
        return client;
    }

    public int Port { get; }

    /// <summary>SsdpAdvertiser is left out: switching the DLNA server on here must not multicast.</summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        Microsoft.AspNetCore.TestHost.WebHostBuilderExtensions.ConfigureTestServices(builder, s =>
        {
            // Every descriptor whose implementation is SsdpAdvertiser is removed; the list is
            // copied before removal so the collection is not changed while it is being enumerated.
            foreach (var d in s.Where(d => d.ImplementationType == typeof(Marquee.Server.Dlna.SsdpAdvertiser)).ToList()) s.Remove(d);
        });
    }

    private static string Prepare()
    {
        var dir = Directory.CreateTempSubdirectory("marquee-app-").FullName;
        // Binding port 0 lets the system choose a free port, which is released again so the server
        // can take it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        File.WriteAllText(Path.Combine(dir, "server.json"),
            JsonSerializer.Serialize(new { port, listenAddresses = new[] { "127.0.0.1" }, enableIpv6 = false }));
        return dir;
    }
}
