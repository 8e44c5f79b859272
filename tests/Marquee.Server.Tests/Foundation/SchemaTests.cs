/*
 * Checks that the migrated SQLite schema has a table for each DbSet on MarqueeDb with no migration
 * left pending, and that saving a show fills its MinAge from its content rating.
 */
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests.Foundation;

public sealed class SchemaTests
{
    [Fact]
    public void Migration_creates_a_table_for_every_DbSet()
    {
        using var t = new TestDb();
        var conn = t.Db.Database.GetDbConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // sqlite_master lists every table in the database file the TestDb created.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var tables = new HashSet<string>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));

        // Reflection collects the DbSet property names. Each must also be a table name, so a set
        // mapped to a differently named table fails here.
        var sets = typeof(MarqueeDb).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.Name).ToList();
        // The count is pinned, so adding a DbSet fails this test until the number is raised.
        Assert.Equal(35, sets.Count);
        Assert.DoesNotContain(sets, s => !tables.Contains(s));
        // No pending migrations means every migration in the assembly has been applied to the test
        // database.
        Assert.Empty(t.Db.Database.GetPendingMigrations());
    }

    [Fact]
    public async Task Saving_a_show_derives_its_age_from_the_rating()
    {
        using var t = new TestDb();
        var show = new MediaItem { Type = ItemType.Show, Title = "S", SortTitle = "s", ContentRating = "TV-MA" };
        t.Db.Items.Add(show);
        await t.Db.SaveChangesAsync();
        // MinAge was unset before saving and is filled during SaveChangesAsync, matching what
        // ContentRatings.MinAge gives for the same rating.
        Assert.NotNull(show.MinAge);
        Assert.Equal(Marquee.Server.Media.ContentRatings.MinAge("TV-MA"), show.MinAge);
    }
}
