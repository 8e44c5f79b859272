using System.Text.RegularExpressions;

using Marquee.Server.Data;

namespace Marquee.Server.Media;

/// <summary>
/// "Extras" found on disk: the conventional folders media tools use, and per-item suffix files.
///
/// A movie's folder:
/// <code>
/// Northline (2025) [tmdbid=1234567]/
/// ├── Northline (2025).mkv
/// ├── Northline (2025)-trailer.mp4
/// ├── Trailers/Official Trailer.mp4
/// ├── Behind The Scenes/Making Northline.mkv
/// └── Deleted Scenes/The Departed Scene.mkv
/// </code>
/// Show folders use the same extras folders, but their "Specials" folder is a season and is left to the scanner.
/// </summary>
public static partial class LocalExtras
{
    /// <summary>
    /// Keys are matched without regard to case, against the trimmed folder name, so "Trailers "
    /// still counts.
    /// </summary>
    private static readonly Dictionary<string, ExtraKind> Folders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["trailers"] = ExtraKind.Trailer,
        ["behind the scenes"] = ExtraKind.BehindTheScenes,
        ["deleted scenes"] = ExtraKind.DeletedScene,
        ["featurettes"] = ExtraKind.Featurette,
        ["interviews"] = ExtraKind.Interview,
        ["scenes"] = ExtraKind.Scene,
        ["shorts"] = ExtraKind.Short,
        ["other"] = ExtraKind.Other,
        ["extras"] = ExtraKind.Other,
        ["extra"] = ExtraKind.Other,
        // Shows: season 0 ("Specials") is pseudo-season holding specials and extras.
        ["specials"] = ExtraKind.Other,
    };

    /// <summary>
    /// Matched by whole, case-insensitive equality with the trimmed text after the last dash, so
    /// "deleted" and "deletedscene" are separate spellings of one kind.
    /// </summary>
    private static readonly (string Suffix, ExtraKind Kind)[] Suffixes =
    [
        ("trailer", ExtraKind.Trailer),
        ("behindthescenes", ExtraKind.BehindTheScenes),
        ("deleted", ExtraKind.DeletedScene),
        ("deletedscene", ExtraKind.DeletedScene),
        ("featurette", ExtraKind.Featurette),
        ("interview", ExtraKind.Interview),
        ("scene", ExtraKind.Scene),
        ("short", ExtraKind.Short),
        ("other", ExtraKind.Other),
        ("extra", ExtraKind.Other),
    ];

    /// <summary>Kind for an extras folder's name, like "Trailers"; null if it isn't an extras folder.</summary>
    public static ExtraKind? FolderKind(string folderName, LibraryKind library)
    {
        // Only movie and show libraries have extras folders.
        if (library is not (LibraryKind.Movies or LibraryKind.Shows))
        {
            return null;
        }

        if (!Folders.TryGetValue(folderName.Trim(), out var kind))
        {
            return null;
        }

        // "Specials" for shows is a season, handled by the scanner. For movies it's just extras.
        return library == LibraryKind.Shows && folderName.Trim().Equals("specials", StringComparison.OrdinalIgnoreCase)
            ? null
            : kind;
    }

    /// <summary>Kind and title encoded in a file's own name; null if the name doesn't classify it.</summary>
    public static (ExtraKind Kind, string Title)? FromFileName(string nameWithoutExtension)
    {
        // "<title>-<suffix>" matching is case-insensitive on the suffix, greedy on the dash: the
        // title is everything before the *last* dash, so hyphenated titles survive.
        var dash = nameWithoutExtension.LastIndexOf('-');

        // No dash, or a dash as the first character (empty title), means no classification:
        // "-trailer" gives null.
        if (dash <= 0)
        {
            return null;
        }

        // "Spider-Man-trailer" gives suffix "trailer" and title "Spider-Man". Plain "Spider-Man"
        // gives suffix "Man" and returns null.
        var suffix = nameWithoutExtension[(dash + 1)..].Trim();

        foreach (var (candidate, kind) in Suffixes)
        {
            if (suffix.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            {
                // The title can be empty, for instance "  -trailer". Title falls back to the raw
                // name in that case.
                return (kind, nameWithoutExtension[..dash].Trim());
            }
        }

        return null;
    }

    /// <summary>
    /// Other, and any kind not listed, reads as "Extra".
    /// </summary>
    public static string KindTitle(ExtraKind kind) => kind switch
    {
        ExtraKind.Trailer => "Trailer",
        ExtraKind.BehindTheScenes => "Behind the scenes",
        ExtraKind.DeletedScene => "Deleted scene",
        ExtraKind.Featurette => "Featurette",
        ExtraKind.Interview => "Interview",
        ExtraKind.Scene => "Scene",
        ExtraKind.Short => "Short",
        _ => "Extra",
    };

    /// <summary>Title for an extra from its file name: the extras folder gives no context, and "behind_the_scenes.mp4" isn't a title.</summary>
    public static string Title(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);

        if (FromFileName(name) is { } classified)
        {
            name = classified.Title;
        }

        // "behind_the_scenes" becomes "behind the scenes", then "Behind the scenes" below.
        name = Separators().Replace(name, " ").Trim();
        name = Spaces().Replace(name, " ");

        if (name.Length == 0)
        {
            // For example "___.mp4" strips to nothing and comes back as "___".
            return Path.GetFileNameWithoutExtension(fileName);
        }

        // Names without any lowercase letter stay as they are; others get a capital first letter.
        if (!name.Any(char.IsLower))
        {
            return name;
        }

        // Only the first character is raised. The rest keeps its case.
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    [GeneratedRegex(@"[._]+")]
    private static partial Regex Separators();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();
}
