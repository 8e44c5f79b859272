/*
 * Exercises the collection endpoints against the server and data built by the media fixture.
 * Manual collections are created, filled, reordered, renamed, read back through the signed-in
 * routes and deleted. Smart collections are previewed and then follow their genre and year rules.
 * The saga sync is checked to keep one film-series collection. Every test goes through the
 * fixture's admin client and reads items the fixture's scan has already stored, so the tests share
 * that data rather than seeding their own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Jobs.Media;

/// <summary>Collections: admin routes (manual, smart, saga sync) and the signed-in routes.</summary>
public sealed partial class ScanJobTests
{
    /// <summary>
    /// Maps a JSON array of cards to their "title" strings in array order, so comparing the result
    /// with a collection checks order as well as membership; a card without "title" makes
    /// GetProperty throw KeyNotFoundException.
    /// </summary>
    private static IEnumerable<string?> Titles(JsonElement cards) => cards.EnumerateArray().Select(c => c.GetProperty("title").GetString());

    [Fact]
    public async Task ManualCollectionIsBuiltOrderedAndShown()
    {
        var matrix = await f.ItemAsync(f.Movies, "The Matrix");
        var reloaded = await f.ItemAsync(f.Movies, "The Matrix Reloaded");
        // The collection starts with one item, The Matrix, so the later add of both films can show
        // how a duplicate is counted.
        var res = await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Favourites", kind = CollectionKind.Manual, itemIds = new[] { matrix.Id }, onHome = false, libraryId = f.Movies });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The same manual kind is refused for the photo library and accepted for the shows
        // library, so the library's kind decides whether a manual collection may be made there.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Pics", kind = CollectionKind.Manual, libraryId = f.Photos })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Shows list", kind = CollectionKind.Manual, libraryId = f.Shows })).StatusCode);

        // The Matrix is already a member, so only The Matrix Reloaded is new and "added" comes
        // back as 1, not 2.
        var added = await f.Admin.PostAsJsonAsync($"/api/admin/collections/{id}/items", new { itemIds = new[] { reloaded.Id, matrix.Id } });
        Assert.Equal(1, (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("added").GetInt32());
        // The order route takes the full list of ids in the wanted order; putting Reloaded first
        // reverses the insertion order, which the read below checks.
        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.PutAsJsonAsync($"/api/admin/collections/{id}/order", new { itemIds = new[] { reloaded.Id, matrix.Id } })).StatusCode);
        // Only name and onHome are sent; the item list and order must survive this update, as the
        // total of 2 below shows.
        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.PutAsJsonAsync($"/api/admin/collections/{id}", new { name = "Top picks", onHome = true })).StatusCode);

        var page = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/collections/{id}");
        Assert.Equal(("Top picks", true, 2), (page.GetProperty("name").GetString(), page.GetProperty("onHome").GetBoolean(), page.GetProperty("total").GetInt32()));
        Assert.Equal(["The Matrix Reloaded", "The Matrix"], Titles(page.GetProperty("items")));
        var shelves = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/libraries/{f.Movies}/collections");
        // The library's shelf listing reports the renamed collection with a count of 2, the same
        // total the collection page gives.
        Assert.Contains(shelves.EnumerateArray(), c => c.GetProperty("name").GetString() == "Top picks" && c.GetProperty("count").GetInt32() == 2);
        var forItem = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/items/{matrix.Id}/collections");
        Assert.Contains(forItem.EnumerateArray(), c => c.GetProperty("id").GetGuid() == id);
        var editable = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/admin/collections?libraryId={f.Movies}&itemId={matrix.Id}");
        // The admin listing filtered by item marks each collection with "contains", which must be
        // true here because The Matrix is still a member.
        Assert.True(editable.EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == id).GetProperty("contains").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.DeleteAsync($"/api/admin/collections/{id}/items/{matrix.Id}")).StatusCode);
        // Removing one of the two items leaves a total of 1.
        Assert.Equal(1, (await f.Admin.GetFromJsonAsync<JsonElement>($"/api/collections/{id}")).GetProperty("total").GetInt32());
        Assert.Equal(HttpStatusCode.NoContent, (await f.Admin.DeleteAsync($"/api/admin/collections/{id}")).StatusCode);
        // Once the collection is deleted its signed-in page answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await f.Admin.GetAsync($"/api/collections/{id}")).StatusCode);
    }

    [Fact]
    public async Task SmartCollectionFollowsItsRules()
    {
        // Action films up to 2000 match only The Matrix; the later rule of 2001 to 2005 matches
        // only The Matrix Reloaded, so the two rule sets split the two films.
        var rules = new { genres = new[] { "Action" }, yearTo = 2000 };
        var preview = await f.Admin.PostAsJsonAsync("/api/admin/collections/preview", new { libraryId = f.Movies, rules });
        var p = await preview.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, p.GetProperty("total").GetInt32());
        Assert.Equal(["The Matrix"], Titles(p.GetProperty("items")));

        // A smart collection with empty rules is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Empty", kind = CollectionKind.Smart, rules = new { }, libraryId = f.Movies })).StatusCode);
        var res = await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Old action", kind = CollectionKind.Smart, rules, libraryId = f.Movies });
        var id = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        var page = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/collections/{id}");
        Assert.Equal(["The Matrix"], Titles(page.GetProperty("items")));
        // Items of a smart collection come from its rules, and an add request is answered with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.PostAsJsonAsync($"/api/admin/collections/{id}/items", new { itemIds = new[] { Guid.NewGuid() } })).StatusCode);

        // Only the rules are sent; the next read returns the new members, so membership follows
        // the stored rules on every read.
        await f.Admin.PutAsJsonAsync($"/api/admin/collections/{id}", new { rules = new { genres = new[] { "Action" }, yearFrom = 2001, yearTo = 2005 } });
        page = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/collections/{id}");
        Assert.Equal(["The Matrix Reloaded"], Titles(page.GetProperty("items")));
    }

    [Fact]
    public async Task SagaSyncKeepsTheFilmSeriesCollection()
    {
        // The saga already exists from the fixture's scan before the sync is called, so the sync
        // must update it and not add a second one.
        var saga = await f.DbAsync(db => db.Collections.AsNoTracking().SingleAsync(c => c.Kind == CollectionKind.Saga));
        var res = await f.Admin.PostAsync("/api/admin/collections/sync", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // Exactly one saga row remains after the sync.
        Assert.Single(await f.DbAsync(db => db.Collections.AsNoTracking().Where(c => c.Kind == CollectionKind.Saga).ToListAsync()));
        var page = await f.Admin.GetFromJsonAsync<JsonElement>($"/api/collections/{saga.Id}");
        Assert.Equal("The Matrix Collection", page.GetProperty("name").GetString());
        Assert.Equal(["The Matrix", "The Matrix Reloaded"], Titles(page.GetProperty("items")));
        // A saga cannot be made by hand; the kind is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await f.Admin.PostAsJsonAsync("/api/admin/collections", new { name = "Mine", kind = CollectionKind.Saga, libraryId = f.Movies })).StatusCode);
    }
}
