/*
 * Starts the real program through AppFactory and checks the first-run behaviour over HTTP: health
 * endpoints, the files and SQLite settings created in the data folder, setup, sign-in, the request
 * guard and unknown routes. A second test starts twice on one folder, writing rows straight into
 * the database between the starts, and checks that the second start backfills age limits. The
 * Scalar and Exec helpers open the database file directly, beside the running app.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.Data.Sqlite;

namespace Marquee.Server.Tests.App;

/// <summary>
/// AppFactory sets the process-wide NOFLIX_DATA variable in its constructor, so these tests join
/// the collection that disables parallel runs.
/// </summary>
[Collection("app")]
public sealed class StartupTests
{
    [Fact]
    public async Task Fresh_folder_starts_sets_up_and_signs_in()
    {
        using var app = new AppFactory();
        var client = app.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/healthz")).StatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/health/ping")).TryGetProperty("id", out _));
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/info")).TryGetProperty("serverId", out _));
        Assert.True(File.Exists(Path.Combine(app.DataFolder, "server.json")));
        // "wal" is SQLite's write-ahead journal mode, which the program switched on for the
        // database file it created.
        Assert.Equal("wal", Scalar(app, "PRAGMA journal_mode"));

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
        var admin = await app.AdminAsync();
        var me = await admin.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("Admin", me.GetProperty("role").GetString());
        // Setup answers Conflict once an admin exists, even with a fresh username.
        Assert.Equal(HttpStatusCode.Conflict,
            (await admin.PostAsJsonAsync("/api/setup", new { username = "x", password = AppFactory.Password })).StatusCode);

        // A fresh cookie-less client signs in with the password; a non-GET call without the guard header is refused.
        var other = app.Client();
        // The account was created as "admin", so this login shows that the username match ignores
        // case.
        Assert.Equal(HttpStatusCode.OK,
            (await other.PostAsJsonAsync("/api/auth/login", new { username = "ADMIN", password = AppFactory.Password })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/api/auth/me")).StatusCode);
        // CreateClient, unlike Client(), adds neither the guard header nor cookie handling, so the
        // same valid login is refused with 400.
        var bare = app.CreateClient();
        Assert.Equal(HttpStatusCode.BadRequest,
            (await bare.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = AppFactory.Password })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/no-such-route")).StatusCode);
    }

    [Fact]
    public async Task Start_up_backfills_a_database_that_already_holds_data()
    {
        var folder = Directory.CreateTempSubdirectory("marquee-app-").FullName;
        // keepFolder stops the first factory from deleting the folder when disposed. The second
        // factory uses the default, so the folder is removed when the test ends.
        using (var first = AppFactory.On(folder, keepFolder: true))
        {
            // Running setup on the first start creates the schema and the admin before the rows
            // below are inserted by raw SQL.
            await first.AdminAsync();
            Exec(first, """
                INSERT INTO Libraries (Id, Name, Kind, Folders, FetchMetadata, FetchSubtitles, MinAge, ShowInContinue, SortOrder, CreatedAtUtc, ReadOnly)
                VALUES ('11111111-1111-1111-1111-111111111111', 'Home', 7, '[]', 0, 0, 12, 1, 0, '2026-01-01 00:00:00', 0);
                INSERT INTO Items (Id, LibraryId, Type, Title, SortTitle, Genres, IsAdult, RelatedTmdbIds, AddedAtUtc, UpdatedAtUtc, MetadataState, PlayCount, ContentRating)
                VALUES ('22222222-2222-2222-2222-222222222222', '11111111-1111-1111-1111-111111111111', 10, 'Clip', 'clip', '[]', 0, '[]', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, 0, NULL),
                       ('33333333-3333-3333-3333-333333333333', '11111111-1111-1111-1111-111111111111', 0, 'Film', 'film', '[]', 0, '[]', '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, 0, 'R');
                """);
        }
        // On this start AdminAsync finds that setup is already done and signs in instead.
        using var again = AppFactory.On(folder);
        var admin = await again.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/auth/me")).StatusCode);
        // The library's age limit is pushed down to the home video, and the rated movie gets its age.
        Assert.Equal("12", Scalar(again, "SELECT MinAge FROM Items WHERE Title = 'Clip'"));
        // Film carries rating 'R' and no MinAge. The expected value is whatever
        // ContentRatings.MinAge gives for "R", as text, or null if it gives none.
        Assert.Equal(Marquee.Server.Media.ContentRatings.MinAge("R")?.ToString(), Scalar(again, "SELECT MinAge FROM Items WHERE Title = 'Film'"));
    }

    private static string? Scalar(AppFactory app, string sql)
    {
        // Pooling=False makes disposing the connection close the file, so no pooled handle stays
        // open after the call.
        using var conn = new SqliteConnection($"Data Source={Path.Combine(app.DataFolder, "marquee.db")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // ExecuteScalar returns the first column of the first row, turned into text, or null when
        // there is no result.
        return cmd.ExecuteScalar()?.ToString();
    }

    private static void Exec(AppFactory app, string sql) => Scalar(app, sql);
}
