/*
 * Helpers that arrange rows directly in a running app's database and make real media clips for
 * tests. DbAsync opens a new service scope for each call, passes that scope's MarqueeDb to the
 * work delegate, and saves once after the work returns. The Library, Item and File builders only
 * add entities to the context, so they are meant to run inside a DbAsync call that saves them.
 * ProbedFileAsync runs the app's MediaProbe on a clip, such as one made by Clip, so a file row
 * carries real probe values.
 */
using System.Diagnostics;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Browse;

/// <summary>Arranges libraries and items straight in the database of a running app.</summary>
internal static class Seed
{
    public static async Task<T> DbAsync<T>(this AppFactory app, Func<MarqueeDb, Task<T>> work)
    {
        // Each call gets its own scope and context, so tracked entities never carry over between
        // calls; the scope is disposed after the save.
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var result = await work(db);
        // The save comes after the work, so rows the work only added are persisted; if the work
        // throws, nothing is saved.
        await db.SaveChangesAsync();
        return result;
    }

    public static Task DbAsync(this AppFactory app, Action<MarqueeDb> work) =>
        app.DbAsync(db => { work(db); return Task.FromResult(0); });

    /// <summary>
    /// SingleAsync throws unless exactly one user has the username "admin".
    /// </summary>
    public static Task<Guid> AdminIdAsync(this AppFactory app) =>
        app.DbAsync(db => db.Users.Where(u => u.Username == "admin").Select(u => u.Id).SingleAsync());

    public static Library Library(this MarqueeDb db, LibraryKind kind, string name)
    {
        var lib = new Library { Name = name, Kind = kind };
        db.Libraries.Add(lib);
        return lib;
    }

    public static MediaItem Item(this MarqueeDb db, Library lib, ItemType type, string title, Action<MediaItem>? set = null)
    {
        var item = new MediaItem { LibraryId = lib.Id, Type = type, Title = title, SortTitle = title };
        // set runs after the defaults, so it can override any of them, including SortTitle, which
        // starts out equal to Title.
        set?.Invoke(item);
        db.Items.Add(item);
        return item;
    }

    public static MediaFile File(this MarqueeDb db, MediaItem item, string? path = null, Action<MediaFile>? set = null)
    {
        // Without a path, a fresh Guid gives each row a distinct path. The library id is copied
        // from the item.
        var file = new MediaFile { ItemId = item.Id, LibraryId = item.LibraryId, Path = path ?? "/none/" + Guid.NewGuid() + ".mkv", Container = "mkv" };
        set?.Invoke(file);
        db.Files.Add(file);
        return file;
    }

    /// <summary>Fills a file row from ffprobe the way the scanner does.</summary>
    public static async Task<MediaFile> ProbedFileAsync(this AppFactory app, MarqueeDb db, MediaItem item, string path)
    {
        var probe = await app.Services.GetRequiredService<Marquee.Server.Media.MediaProbe>().ProbeAsync(path, default);
        return db.File(item, path, f =>
        {
            f.Size = new FileInfo(path).Length; f.Container = probe.Container; f.DurationSeconds = probe.Duration;
            f.VideoCodec = probe.VideoCodec; f.Width = probe.Width; f.Height = probe.Height; f.DynamicRange = probe.DynamicRange;
            // The audio and subtitle lists are serialized with the scanner's own JSON options, so
            // these rows match what a scan writes.
            f.AudioJson = System.Text.Json.JsonSerializer.Serialize(probe.Audio, Marquee.Server.Media.LibraryScanner.Json);
            f.SubtitlesJson = System.Text.Json.JsonSerializer.Serialize(probe.Subtitles, Marquee.Server.Media.LibraryScanner.Json);
        });
    }

    /// <summary>A two-second test clip (H.264 + AAC, with an SRT subtitle track when asked) in a temp folder.</summary>
    public static string Clip(string name, bool subtitles = false)
    {
        // Each call makes a new temp folder, so two clips with the same name never collide.
        var dir = Directory.CreateTempSubdirectory("marquee-clip-").FullName;
        var path = Path.Combine(dir, name);
        // There are two generated inputs, a 160x90 test pattern and a sine tone, each 2 seconds
        // long.
        var args = "-v error -f lavfi -i testsrc2=d=2:s=160x90 -f lavfi -i sine=d=2 ";
        if (subtitles)
        {
            System.IO.File.WriteAllText(Path.Combine(dir, "s.srt"), "1\n00:00:00,000 --> 00:00:01,500\nHello there\n");
            // With a third input, all three are mapped explicitly so the subtitle stream is kept;
            // it is written as SRT.
            args += $"-i \"{Path.Combine(dir, "s.srt")}\" -map 0 -map 1 -map 2 -c:s srt ";
        }
        // -shortest ends the output at the shortest input's end.
        args += $"-shortest -c:v libx264 -preset ultrafast -c:a aac \"{path}\"";
        // Standard error is redirected so that a failing ffmpeg run's message becomes the
        // exception text below.
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", args) { RedirectStandardError = true })!;
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(p.StandardError.ReadToEnd());
        return path;
    }
}

/// <summary>One app per test class (xunit wants a fixture with a single public constructor).</summary>
public sealed class BrowseApp : AppFactory
{
    /// <summary>
    /// The task is cached rather than the client, so callers that ask before the first sign-in
    /// finishes share that one sign-in.
    /// </summary>
    private Task<HttpClient>? admin;

    /// <summary>One signed-in admin client for the whole class (sign-ins are rate limited).</summary>
    public Task<HttpClient> AdminOnceAsync() => admin ??= AdminAsync();
}
