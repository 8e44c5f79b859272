/*
 * Test helpers that arrange state for the server under test by resolving its own services from a
 * new DI scope on each call. Rows go through MarqueeDb, settings and secrets through
 * SettingsService, and members through the invite HTTP endpoints. MovieAsync is built on DbAsync,
 * and MailAsync on SettingsAsync. MailsToAsync polls the mail folder until enough messages for an
 * address turn up.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Arranges rows through the app's own MarqueeDb.</summary>
internal static class Seed
{
    /// <summary>
    /// SaveChangesAsync runs only after act completes, so every row added in one call is committed
    /// together; if act throws, this method never saves.
    /// </summary>
    public static async Task DbAsync(AppFactory app, Func<MarqueeDb, Task> act)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        await act(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Read-only variant: it never calls SaveChangesAsync, so changes made inside read are not
    /// saved here.
    /// </summary>
    public static async Task<T> DbAsync<T>(AppFactory app, Func<MarqueeDb, Task<T>> read)
    {
        using var scope = app.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    /// <summary>Saves a settings section through the app's SettingsService.</summary>
    public static async Task SettingsAsync<T>(AppFactory app, Action<T> change) where T : class, Settings.ISettingsSection, new()
    {
        // The section is loaded, changed in place by the caller, and saved whole, so fields that
        // change leaves alone keep their stored values.
        using var scope = app.Services.CreateScope();
        var s = scope.ServiceProvider.GetRequiredService<Settings.SettingsService>();
        var value = await s.GetAsync<T>();
        change(value);
        await s.SaveAsync(value);
    }

    /// <summary>
    /// A null value is passed straight through to SetSecretAsync.
    /// </summary>
    public static async Task SecretAsync(AppFactory app, string name, string? value)
    {
        using var scope = app.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<Settings.SettingsService>().SetSecretAsync(name, value);
    }

    /// <summary>Mail through the SMTP stand-in.</summary>
    public static Task MailAsync(AppFactory app) => SettingsAsync<Mail.MailSettings>(app, m =>
    {
        // Enables mail to loopback port 9125 with no transport security and no login.
        m.Enabled = true; m.Host = "127.0.0.1"; m.Port = 9125; m.Security = Mail.MailSecurity.None;
        m.RequireAuthentication = false; m.FromAddress = "marquee@example.test";
    });

    /// <summary>Mails the stand-in received for an address since a moment, as text.</summary>
    public static async Task<List<string>> MailsToAsync(string address, DateTime sinceUtc, int wantAtLeast = 1)
    {
        // Makes up to 31 tries with 100 ms pauses, about 3 s in all. On the last try it returns
        // whatever it found instead of failing, so callers must assert the count themselves.
        for (var i = 0; ; i++)
        {
            // Files written up to one second before sinceUtc still count. The address is matched
            // as a case-insensitive substring anywhere in the raw message text. A missing folder
            // gives an empty list, and polling continues.
            var found = Directory.Exists(Stubs.MailFolder)
                ? Directory.GetFiles(Stubs.MailFolder, "*.eml").Where(f => File.GetLastWriteTimeUtc(f) >= sinceUtc.AddSeconds(-1))
                    .Select(File.ReadAllText).Where(t => t.Contains(address, StringComparison.OrdinalIgnoreCase)).ToList()
                : [];
            if (found.Count >= wantAtLeast || i >= 30) return found;
            await Task.Delay(100);
        }
    }

    /// <summary>A signed-in member (role User) made through an invite; returns the client and the user id.</summary>
    public static async Task<(HttpClient client, Guid userId)> MemberAsync(AppFactory app, HttpClient admin)
    {
        // The last piece after splitting on '/' or '=' is the token, so a link ending in
        // "/abc123/" or in "?token=abc123" gives "abc123" once the trailing slash is trimmed.
        var invite = await admin.PostAsJsonAsync("/api/admin/invites", new { sendMail = false });
        invite.EnsureSuccessStatusCode();
        var link = (await invite.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("link").GetString()!;
        var token = link.TrimEnd('/').Split('/', '=').Last();
        var client = app.Client();
        // An 8-hex-digit suffix keeps usernames unique between tests that share the same app.
        var name = "member" + Guid.NewGuid().ToString("N")[..8];
        var res = await client.PostAsJsonAsync($"/api/invites/{token}/accept", new { username = name, password = AppFactory.Password });
        // On failure, the assert message carries the response body.
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return (client, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid());
    }

    /// <summary>A movie library with one movie (with a file) and returns the movie.</summary>
    public static async Task<MediaItem> MovieAsync(AppFactory app, string title = "Test Movie", int? tmdbId = null)
    {
        // Both Ids are read before saving to link the rows, so the links rely on Library and
        // MediaItem having their Ids set when they are constructed.
        var library = new Library { Name = "Films " + Guid.NewGuid().ToString("N")[..6], Kind = LibraryKind.Movies };
        var movie = new MediaItem { LibraryId = library.Id, Type = ItemType.Movie, Title = title, SortTitle = title, TmdbId = tmdbId,
            Year = 2020, Genres = ["Drama"], AddedAtUtc = DateTime.UtcNow.AddHours(-1) };
        await DbAsync(app, db =>
        {
            // The file path only names the movie id. No file is written to disk.
            db.AddRange(library, movie, new MediaFile { ItemId = movie.Id, LibraryId = library.Id, Path = "/m/" + movie.Id + ".mkv" });
            return Task.CompletedTask;
        });
        return movie;
    }
}
