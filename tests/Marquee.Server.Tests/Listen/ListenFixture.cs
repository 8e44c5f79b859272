/*
 * Builds a throwaway environment for the listen tests. A fresh temporary folder holds the library
 * root and a SQLite file. A service provider supplies logging, the database context, a named
 * "podcasts" HTTP client and the podcast service. Helpers add a library and pending probed files.
 * Tests seed rows through Db, call SaveChangesAsync themselves after PendingFile, and dispose the
 * fixture so the folder is removed.
 */
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Listen;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Listen;

/// <summary>A SQLite database built from the model (EnsureCreated, so model members added since the migration
/// are there), a library folder, and the services the listen classes take.</summary>
public sealed class ListenFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets its own new temp subdirectory, so no two tests share a database file or a
    /// library folder.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("marquee-listen-").FullName;
    public string Root => Path.Combine(Folder, "library");
    public ServiceProvider Services { get; }
    public MarqueeDb Db { get; }

    public ListenFixture()
    {
        Directory.CreateDirectory(Root);
        var services = new ServiceCollection();
        services.AddLogging();
        // With Pooling=False, no pooled SQLite connection keeps test.db open once the context is
        // disposed, so Dispose can delete the folder.
        services.AddDbContext<MarqueeDb>(o =>
            o.UseSqlite($"Data Source={Path.Combine(Folder, "test.db")};Pooling=False"));
        services.AddHttpClient("podcasts");
        services.AddSingleton<PodcastService>();
        Services = services.BuildServiceProvider();
        // The context is resolved from a created scope. Dispose releases it through Db.Dispose and
        // then the provider.
        Db = Services.CreateScope().ServiceProvider.GetRequiredService<MarqueeDb>();
        // EnsureCreated builds the schema straight from the current model; it does not run
        // migrations.
        Db.Database.EnsureCreated();
    }

    public async Task<Library> LibraryAsync(LibraryKind kind)
    {
        // Root is the library's only folder, so every PendingFile path lies inside it.
        var lib = new Library { Name = kind.ToString(), Kind = kind, Folders = [Root] };
        Db.Libraries.Add(lib);
        await Db.SaveChangesAsync();
        return lib;
    }

    public LocalArtwork Artwork() =>
        new(new AppPaths(Path.Combine(Folder, "data")), new FfmpegTools(), NullLogger<LocalArtwork>.Instance);

    /// <summary>A probed file under the library root, with its pending item.</summary>
    public MediaItem PendingFile(Library lib, ItemType type, string relative, string? tagsJson, double seconds)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A one-byte placeholder is enough, because the probe results are written directly on the
        // MediaFile row below.
        File.WriteAllBytes(path, [0]);
        // The item starts as Pending and titled by its file name. The organizer is left to replace
        // both.
        var item = new MediaItem { LibraryId = lib.Id, Type = type, Title = Path.GetFileName(path), MetadataState = MetadataState.Pending };
        Db.Items.Add(item);
        Db.Files.Add(new MediaFile
        {
            ItemId = item.Id, LibraryId = lib.Id, Path = path, ProbedAtUtc = DateTime.UtcNow, TagsJson = tagsJson,
            DurationSeconds = seconds, ChaptersReadAtUtc = DateTime.UtcNow,
        });
        // Nothing is saved here, so the caller must call SaveChangesAsync before the rows reach
        // the database.
        return item;
    }

    public void Dispose()
    {
        Db.Dispose();
        Services.Dispose();
        // An IOException while deleting the temp folder is swallowed, so a file still held open
        // does not fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
