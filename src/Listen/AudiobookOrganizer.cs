using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Marquee.Server.Playback;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

/// <summary>
/// Groups audiobook files into <c>Audiobook</c> items and their parts. Everything directly
/// inside one folder is one book, and a <c>cd 2</c>-style subfolder counts toward its parent.
/// A file lying straight in a library root is a single-file book of its own.
/// </summary>
public sealed partial class AudiobookOrganizer
{
    private MarqueeDb db;
    private LocalArtwork artwork;
    private TrickplayGenerator chapters;
    private ILogger<AudiobookOrganizer> log;

    public AudiobookOrganizer(MarqueeDb db, LocalArtwork artwork, TrickplayGenerator chapters,
        ILogger<AudiobookOrganizer> log)
    {
        this.db = db;
        this.artwork = artwork;
        this.chapters = chapters;
        this.log = log;
    }

    /// <summary>
    /// Group the library's new audiobook files into books, drop items left empty, then read
    /// chapters, running times and covers for books not yet filled in.
    /// </summary>
    public async Task OrganizeAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        await GroupAsync(library, ct);
        await LibraryScanner.RemoveEmptyItemsAsync(db, library.Id, ct);
        await ChaptersAndCoversAsync(library, report, ct);
    }

    internal async Task<int> GroupAsync(Library library, CancellationToken ct)
    {
        // Longest root first, so a library folder nested inside another matches before its parent
        // in the prefix search below.
        var roots = library.Folders.Select(p => Path.TrimEndingDirectorySeparator(p))
            .OrderByDescending(f => f.Length).ToList();
        // Only pending parts with a probed file are grouped. Parts whose file is not yet probed
        // wait for a later run.
        var all = await db.Items.Where(i => i.LibraryId == library.Id
                && i.Type == ItemType.BookPart && i.MetadataState == MetadataState.Pending)
            .Join(db.Files.Where(f => f.ProbedAtUtc != null), i => i.Id, f => f.ItemId,
                (i, f) => new { Item = i, f.Path, f.TagsJson, f.DurationSeconds })
            .ToListAsync(ct);
        if (all.Count == 0) return 0;

        var parts = all.Select(r =>
        {
            MusicTags? tags = null;
            // Unreadable tags count as none, and the file is still grouped by its path.
            try { tags = r.TagsJson is null ? null : JsonSerializer.Deserialize<MusicTags>(r.TagsJson, Json); }
            catch (JsonException) { }
            return new Part(r.Item, r.Path, tags, r.DurationSeconds);
        }).ToList();

        // Several books with the same folder in different case collapse to the first one.
        var books = (await db.Items.Where(i => i.LibraryId == library.Id && i.Type == ItemType.Audiobook
                && i.FolderPath != null).ToListAsync(ct))
            .GroupBy(b => b.FolderPath!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var touched = new HashSet<Guid>();
        // Loose files key on their own path, so each becomes a separate book.
        foreach (var group in parts.GroupBy(p => Key(p.Path, roots), StringComparer.OrdinalIgnoreCase))
        {
            var files = group.ToList();
            var first = files[0];
            // When no root is a prefix, the file's own folder serves as the root.
            var root = roots.FirstOrDefault(r => first.Path.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                ?? Path.GetDirectoryName(first.Path)!;
            var looseBook = IsLoose(first.Path, roots);
            var guess = GuessFromPath(first.Path, root, looseBook);
            if (!books.TryGetValue(group.Key, out var book))
            {
                book = new MediaItem
                {
                    LibraryId = library.Id, Type = ItemType.Audiobook, Title = guess.Title,
                    MinAge = library.MinAge, MetadataState = MetadataState.Locked,
                    FolderPath = group.Key, AddedAtUtc = files.Min(p => p.Item.AddedAtUtc),
                };
                db.Items.Add(book);
                books[group.Key] = book;
            }

            var tagged = files.Select(p => p.Tags).Where(t => t is not null).ToList();
            book.Title = tagged.Select(t => t.Album).FirstOrDefault(a => a is not null)
                ?? (looseBook ? tagged.Select(t => t.Title).FirstOrDefault(t => t is not null) : null)
                ?? guess.Title;
            book.SortTitle = FilenameParser.SortTitle(book.Title);
            book.Artist = tagged.Select(t => t.AlbumArtist ?? t.Artist).FirstOrDefault(a => a is not null)
                ?? guess.Author ?? UnknownAuthor;
            book.Studio = tagged.Select(t => t.Composer).FirstOrDefault(c => c is not null) ?? book.Studio;
            // A comment of 40 characters or fewer is not taken as an overview.
            book.Overview = tagged.Select(t => t.Comment).FirstOrDefault(c => c is { Length: > 40 }) ?? book.Overview;
            book.Year = tagged.Select(t => t.Year).FirstOrDefault(y => y is not null) ?? guess.Year ?? book.Year;
            // Up to five distinct genres. With none tagged, the existing genres stay.
            book.Genres = tagged.SelectMany(t => t.Genres).Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5).ToList() is { Count: > 0 } g ? g : book.Genres;
            // The stamp never moves backward. MinValue stands in for a book that has none yet.
            book.LastEpisodeAddedAtUtc = new[]
            {
                book.LastEpisodeAddedAtUtc ?? DateTime.MinValue, files.Max(p => p.Item.AddedAtUtc),
            }.Max();
            book.MinAge = library.MinAge;
            book.UpdatedAtUtc = DateTime.UtcNow;
            // A null stamp makes ChaptersAndCoversAsync take this book up again.
            book.MetadataUpdatedAtUtc = null;
            touched.Add(book.Id);

            foreach (var p in files)
            {
                var item = p.Item;
                item.Title = p.Tags?.Title ?? Path.GetFileNameWithoutExtension(p.Path);
                item.SortTitle = SortKey(p);
                item.ParentId = book.Id;
                item.ShowId = book.Id;
                item.Artist = book.Artist;
                item.SeasonNumber = p.Tags?.Disc;
                // Rounds up: a 61-second part is 2 minutes.
                item.RuntimeMinutes = p.Duration is { } d ? (int)Math.Ceiling(d / 60d) : null;
                item.MinAge = library.MinAge;
                item.MetadataState = MetadataState.Locked;
                item.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        // Save and clear, so the renumbering reads every part of each touched book, including
        // parts grouped in earlier runs, not only this batch.
        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
        foreach (var id in touched)
        {
            var children = await db.Items.Where(i => i.ParentId == id && i.Type == ItemType.BookPart).ToListAsync(ct);
            // Parts without a disc number sort as disc 0, ahead of disc 1, and then by the padded
            // sort key.
            var ordered = children.OrderBy(i => i.SeasonNumber ?? 0).ThenBy(i => i.SortTitle, StringComparer.OrdinalIgnoreCase).ToList();
            for (var i = 0; i < ordered.Count; i++) ordered[i].EpisodeNumber = i + 1;
        }
        await db.SaveChangesAsync(ct);
        db.ChangeTracker.Clear();
        log.LogInformation("Audiobooks: {Count} files sorted into books in {Library}", parts.Count, library.Name);
        return parts.Count;
    }

    private sealed record Part(MediaItem Item, string Path, MusicTags? Tags, double? Duration);

    public sealed record Guess(string Title, string? Author, int? Year);

    /// <summary>
    /// What a file's place says it is. A book lives in a folder of its own; under a
    /// <c>Author/Book</c> folder the author is whose books it is. A part folder such as
    /// <c>cd 2</c> is skipped. A file lying straight in the library root takes its title
    /// from its file name, and <c>Author - Title</c> splits off an author where none was found.
    /// </summary>
    public static Guess GuessFromPath(string path, string root, bool loose)
    {
        var rel = Path.GetRelativePath(root, Path.GetDirectoryName(path) ?? root);
        string[] parts = rel == "." ? [] : rel.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // A trailing part folder is dropped, so "cd 2" never becomes the title or the author.
        if (parts.Length > 0 && PartFolder().IsMatch(parts[^1])) parts = parts[..^1];
        var title = loose || parts.Length == 0 ? Path.GetFileNameWithoutExtension(path) : parts[^1];
        string? author = !loose && parts.Length >= 2 ? parts[^2] : loose && parts.Length >= 1 ? parts[^1] : null;
        var sep = title.IndexOf(" - ", StringComparison.Ordinal);
        // Splits at the first " - " only when no folder gave an author. "Author - Title" yields
        // both.
        if (sep > 0 && author is null) { author = title[..sep].Trim(); title = title[(sep + 3)..].Trim(); }
        // Only a bracketed 1900–2099 year counts. "Title (1999)" gives year 1999 and title
        // "Title". Every such bracketed year is stripped, and an emptied title falls back to the
        // file name.
        var year = YearInName().Match(title) is { Success: true } m ? int.Parse(m.Groups[1].Value) : (int?)null;
        title = YearInName().Replace(title, "").Trim();
        return new Guess(title.Length > 0 ? title : Path.GetFileNameWithoutExtension(path), author, year);
    }

    /// <summary>The artist given to a book when neither its tags nor its path name an author.</summary>
    public const string UnknownAuthor = "Unknown author";

    [GeneratedRegex(@"^(?:cd|disc|disk|part|deel)\s*\d{1,2}$", RegexOptions.IgnoreCase)]
    private static partial Regex PartFolder();
    [GeneratedRegex(@"\s*[\(\[]((?:19|20)\d{2})[\)\]]\s*")]
    private static partial Regex YearInName();
    [GeneratedRegex(@"\d+")]
    private static partial Regex Numbers();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The folder a file's book lives in: the file's own folder, or its parent when
    /// the file sits in a part folder such as <c>cd 2</c>.</summary>
    public static string BookFolder(string path)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        return PartFolder().IsMatch(Path.GetFileName(folder)) ? Path.GetDirectoryName(folder) ?? folder : folder;
    }

    /// <summary>The key a file is grouped under: the file itself when it lies loose in a
    /// library root, otherwise its book folder.</summary>
    internal static string Key(string path, List<string> roots)
        => IsLoose(path, roots) ? path : BookFolder(path);

    /// <summary>
    /// A file stands loose when it lies straight in a library root.
    /// </summary>
    private static bool IsLoose(string path, List<string> roots)
        => roots.Any(r => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(path) ?? ""), r,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Track padded to six digits, then folder name, then the file name with each digit run padded
    /// to six, all lowercased. Track 3 in "cd 1" named "Chapter 7" gives "000003|cd 1|chapter
    /// 000007", so "part 2" sorts before "part 10".
    /// </summary>
    private static string SortKey(Part p)
        => ($"{p.Tags?.Track ?? 0:000000}|{Path.GetFileName(Path.GetDirectoryName(p.Path))}|"
           + Numbers().Replace(Path.GetFileNameWithoutExtension(p.Path), m => m.Value.PadLeft(6, '0'))).ToLowerInvariant();

    internal async Task ChaptersAndCoversAsync(Library library, Action<int, int> report, CancellationToken ct)
    {
        var groups = await db.Items.Where(i => i.LibraryId == library.Id
                && i.Type == ItemType.Audiobook && i.MetadataUpdatedAtUtc == null).ToListAsync(ct);
        var processed = 0;
        foreach (var book in groups)
        {
            ct.ThrowIfCancellationRequested();
            var files = await db.Items.Where(t => t.ParentId == book.Id && t.Type == ItemType.BookPart)
                .Join(db.Files, i => i.Id, f => f.ItemId, (i, f) => new { Part = i, File = f })
                .OrderBy(x => x.Part.EpisodeNumber).ToListAsync(ct);
            // Parts with no known duration add nothing to the total.
            double offset = 0;
            foreach (var x in files)
            {
                // Chapters are read once per file. The stamp is set even when none are found, so
                // such files are not read again.
                if (x.File.ChaptersReadAtUtc is null)
                {
                    x.File.ChaptersJson = (await chapters.ReadChaptersAsync(x.File, ct)) is { Count: > 0 } c
                        ? JsonSerializer.Serialize(c, Json) : null;
                    x.File.ChaptersReadAtUtc = DateTime.UtcNow;
                }
                offset += x.File.DurationSeconds ?? 0;
            }
            // A book whose parts total 0 seconds gets no running time.
            book.RuntimeMinutes = offset > 0 ? (int)Math.Ceiling(offset / 60) : null;

            // First the book's own folder, then the folders its parts lie in, then any file
            // with an embedded cover.
            if (book.Poster is null)
            {
                var folders = files.Select(x => Path.GetDirectoryName(x.File.Path)!).Distinct().ToList();
                // The book folder is checked first, but only if it still exists.
                if (book.FolderPath is not null && Directory.Exists(book.FolderPath)) folders.Insert(0, book.FolderPath);
                var cover = folders.Select(FindCover).FirstOrDefault(f => f is not null)
                    ?? files.FirstOrDefault(x => x.File.TagsJson?.Contains("\"hasCover\":true", StringComparison.Ordinal) == true)?.File.Path;
                // The poster is set only when the thumbnail was made.
                if (cover is not null && await artwork.MakePhotoThumbAsync(book.Id, cover, ct))
                    book.Poster = "/" + LocalArtwork.FileName(book.Id);
            }
            book.MetadataUpdatedAtUtc = DateTime.UtcNow;
            report(++processed, groups.Count);
            // Saved per book, so the work done survives a later cancellation.
            await db.SaveChangesAsync(ct);
            // The parts wear the book's cover.
            if (book.Poster is not null)
                await db.Items.Where(t => t.ParentId == book.Id && t.Type == ItemType.BookPart
                    && t.Poster != book.Poster).ExecuteUpdateAsync(u => u.SetProperty(t => t.Poster, book.Poster), ct);
        }
        db.ChangeTracker.Clear();
    }

    public static List<Chapter> BookChapters(IReadOnlyList<(string Name, double Duration, string? ChaptersJson)> parts)
    {
        var chapters = new List<Chapter>();
        double offset = 0;
        // A part with exactly one chapter is treated as having none. A single-part book without
        // several chapters yields an empty list.
        foreach (var (name, duration, json) in parts)
        {
            var own = new List<Chapter>();
            // Malformed chapter JSON counts as no chapters.
            try { own = json is null ? [] : JsonSerializer.Deserialize<List<Chapter>>(json, Json) ?? []; }
            catch (JsonException) { }
            // A part with its own chapters brings them; one without becomes a chapter whole,
            // or the book seeks like a blob.
            if (own.Count > 1)
                chapters.AddRange(own.Select(c => new Chapter(offset + c.Start, offset + Math.Min(c.End, duration > 0 ? duration : c.End), c.Title)));
            else if (parts.Count > 1)
                chapters.Add(new Chapter(offset, offset + duration, name));
            // The offset advances for every part, whether or not it contributed chapters, so later
            // chapters stay on the book's timeline.
            offset += duration;
        }
        return chapters;
    }

    /// <summary>Names a folder's cover image may go by, in order of preference.</summary>
    private static readonly string[] CoverNames = ["cover", "folder", "front", "book", "poster", "thumb"];
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp"];

    private static string? FindCover(string folder)
    {
        try
        {
            // Only the folder itself is searched, not its subfolders.
            var images = Directory.EnumerateFiles(folder)
                .Where(f => ImageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var name in CoverNames)
                if (images.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)) is { } hit) return hit;
            // A lone image is taken whatever its name.
            return images.Count == 1 ? images[0] : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
