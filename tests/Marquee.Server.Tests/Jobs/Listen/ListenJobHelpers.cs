using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Media;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Listen;

/// <summary>Tiny tagged audio made with ffmpeg, libraries made and scanned through the admin API.</summary>
public static class ListenJobHelpers
{
    /// <summary>Writes a short sine tone to <paramref name="path"/> with the given tags (ffmpeg -metadata).</summary>
    /// <summary>GETs <paramref name="url"/> as JSON, failing the test with the answer when it is not a success.</summary>
    public static async Task<JsonElement> GetJsonAsync(HttpClient client, string url)
    {
        var res = await client.GetAsync(url);
        Assert.True(res.IsSuccessStatusCode, $"{url}: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>The <paramref name="name"/> member of each element of a JSON list.</summary>
    public static List<string> Titles(JsonElement list, string name = "title") =>
        list.EnumerateArray().Select(e => e.GetProperty(name).GetString()!).ToList();

    public static void Audio(string path, double seconds, params (string Key, string Value)[] tags)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var args = new List<string> { "-f", "lavfi", "-i", $"sine=d={seconds}" };
        foreach (var (k, v) in tags) args.AddRange(["-metadata", $"{k}={v}"]);
        if (path.EndsWith(".wma")) args.AddRange(["-c:a", "wmav2"]);
        Ffmpeg([.. args, path]);
    }

    /// <summary>Runs ffmpeg with the given arguments (quiet, overwriting).</summary>
    public static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(err);
    }

    /// <summary>Creates a library through the admin API (which queues its first scan) and waits for that scan.</summary>
    public static async Task<Guid> LibraryAsync(AppFactory app, HttpClient admin, string name, int kind, string folder)
    {
        var res = await admin.PostAsJsonAsync("/api/admin/libraries",
            new { name, kind, folders = new[] { folder }, fetchMetadata = false, fetchSubtitles = false });
        res.EnsureSuccessStatusCode();
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        await ScannedAsync(app, id);
        return id;
    }

    /// <summary>Waits until the library's scan is over (idle with a finished summary).</summary>
    public static async Task ScannedAsync(AppFactory app, Guid id, DateTime? after = null)
    {
        var scanner = app.Services.GetRequiredService<LibraryScanner>();
        for (var i = 0; i < 300; i++)
        {
            var s = scanner.GetStatus(id);
            if (s.Phase == ScanPhase.Idle && s.Last is { } last && last.FinishedAtUtc >= (after ?? DateTime.MinValue)) return;
            await Task.Delay(100);
        }
        throw new TimeoutException($"scan of {id}: {scanner.GetStatus(id)}");
    }

    /// <summary>Waits for a condition the server reaches in the background.</summary>
    public static async Task UntilAsync(Func<bool> done, string what)
    {
        for (var i = 0; i < 100; i++) { if (done()) return; await Task.Delay(100); }
        throw new TimeoutException(what);
    }
}
