/*
 * Checks that the audiobook organizer turns pending book-part files into audiobook items. Files
 * under one book folder's part subfolders become a single book, and a loose file becomes a book of
 * its own, with author and year taken from its name. It also checks the static chapter builder
 * that joins each part's chapters into one book timeline.
 */
using Marquee.Server.Data;
using Marquee.Server.Listen;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Marquee.Server.Tests.Listen;

public sealed class AudiobookOrganizerTests
{
    [Fact]
    public async Task Organize_groups_a_folder_and_its_part_folders_into_one_book_and_loose_files_into_their_own()
    {
        using var f = new ListenFixture();
        var lib = await f.LibraryAsync(LibraryKind.Audiobooks);
        // Part 2 is added before part 1, so the numbering checked below has to come from the
        // folder names, not from insertion order.
        var p2 = f.PendingFile(lib, ItemType.BookPart, "Tolkien/The Hobbit/cd 2/01 Chapter.mp3", null, 600);
        var p1 = f.PendingFile(lib, ItemType.BookPart, "Tolkien/The Hobbit/cd 1/01 Chapter.mp3", null, 900);
        var loose = f.PendingFile(lib, ItemType.BookPart, "Someone - Loose Book (1999).m4b", null, 120);
        await f.Db.SaveChangesAsync();

        // Chapters are already read, so the chapter reader is never asked.
        await new AudiobookOrganizer(f.Db, f.Artwork(), null!, NullLogger<AudiobookOrganizer>.Instance)
            .OrganizeAsync(lib, (_, _) => { }, default);

        // Keying the items by id lets the assertions look up each part's row by the id that
        // PendingFile returned.
        var items = await f.Db.Items.AsNoTracking().ToDictionaryAsync(i => i.Id);
        var books = items.Values.Where(i => i.Type == ItemType.Audiobook).OrderBy(b => b.Title).ToList();
        Assert.Equal(["Loose Book", "The Hobbit"], books.Select(b => b.Title));
        var hobbit = books[1];
        // The runtime is the sum of the parts' durations in minutes: (900 + 600) / 60 = 25. The
        // book's folder is the book directory, not one of its cd subfolders.
        Assert.Equal(("Tolkien", 25, Path.Combine(f.Root, "Tolkien", "The Hobbit")), (hobbit.Artist!, hobbit.RuntimeMinutes!.Value, hobbit.FolderPath!));
        // Parts are numbered in folder order, under the book.
        Assert.Equal((hobbit.Id, 1), (items[p1.Id].ParentId!.Value, items[p1.Id].EpisodeNumber!.Value));
        Assert.Equal((hobbit.Id, 2), (items[p2.Id].ParentId!.Value, items[p2.Id].EpisodeNumber!.Value));
        // "Someone - Loose Book (1999)" gives the artist before the dash, the title, and the year
        // in parentheses. The loose file's own item becomes a part of that book.
        Assert.Equal(("Someone", 1999, books[0].Id), (books[0].Artist!, books[0].Year!.Value, items[loose.Id].ParentId!.Value));

        // A book's chapters run on across its parts; single-chapter parts become one chapter each.
        var chapters = AudiobookOrganizer.BookChapters([("Part 1", 900, null), ("Part 2", 600,
            """[{"start":0,"end":300,"title":"A"},{"start":300,"end":700,"title":"B"}]""")]);
        // Part 1 has no chapter JSON, so it becomes one chapter from 0 to 900. Part 2's chapters
        // are shifted by 900, so A runs from 900 to 1200. B's end of 700 is past part 2's 600
        // seconds, and the test expects it to stop at 1500, the end of the book, not at 1600.
        Assert.Equal([(0d, 900d, "Part 1"), (900d, 1200d, "A"), (1200d, 1500d, "B")],
            chapters.Select(c => (c.Start, c.End, c.Title)));
    }
}
