using Marquee.Server.Data;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>Arranges rows through the app's own MarqueeDb.</summary>
internal static class Seed
{
    public static async Task DbAsync(AppFactory app, Func<MarqueeDb, Task> act)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        await act(db);
        await db.SaveChangesAsync();
    }

    public static async Task<T> DbAsync<T>(AppFactory app, Func<MarqueeDb, Task<T>> read)
    {
        using var scope = app.Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<MarqueeDb>());
    }

    /// <summary>A movie library with one movie (with a file) and returns the movie.</summary>
    public static async Task<MediaItem> MovieAsync(AppFactory app, string title = "Test Movie", int? tmdbId = null)
    {
        var library = new Library { Name = "Films " + Guid.NewGuid().ToString("N")[..6], Kind = LibraryKind.Movies };
        var movie = new MediaItem { LibraryId = library.Id, Type = ItemType.Movie, Title = title, SortTitle = title, TmdbId = tmdbId,
            Year = 2020, Genres = ["Drama"], AddedAtUtc = DateTime.UtcNow.AddHours(-1) };
        await DbAsync(app, db =>
        {
            db.AddRange(library, movie, new MediaFile { ItemId = movie.Id, LibraryId = library.Id, Path = "/m/" + movie.Id + ".mkv" });
            return Task.CompletedTask;
        });
        return movie;
    }
}

/// <summary>The shared AppFactory with the one public constructor xunit class fixtures need.</summary>
public sealed class PeopleApp : AppFactory
{
    public PeopleApp() { }
}
