/*
 * Each instance creates its own temporary folder with a SQLite database migrated on construction,
 * hands out SettingsService instances over it, and deletes the folder on dispose.
 */
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Tests;

/// <summary>A fresh SQLite file migrated with the project's migration, for rule tests.</summary>
public sealed class TestDb : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("marquee-test-").FullName;
    public MarqueeDb Db { get; }

    public TestDb()
    {
        // Pooling is off so that disposing the context closes the file, letting the folder delete
        // in Dispose succeed.
        Db = new MarqueeDb(new DbContextOptionsBuilder<MarqueeDb>()
            .UseSqlite($"Data Source={Path.Combine(Folder, "test.db")};Pooling=False").Options);
        Db.Database.Migrate();
    }

    public SettingsService Settings() => new(Db, new EphemeralDataProtectionProvider());

    public void Dispose()
    {
        Db.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
