using System.Globalization;
using System.Text.RegularExpressions;

namespace Marquee.Server.Media;

/// <summary>
/// Turns file names into what they're probably about: "Weezer - Buddy Holly (Official Video).mp4"
/// becomes artist Weezer, title Buddy Holly. Music videos aren't in any metadata database, so
/// this is the whole identification story: good releases are already "Artist - Title", and the
/// folder layout ("Artist/video.ext") covers most of the rest.
/// </summary>
public static partial class MusicVideoName
{
    public sealed record Parsed(string? Artist, string Title, int? Year);

    public static Parsed Parse(string path, string root)
    {
        var name = Path.GetFileNameWithoutExtension(path);

        int? year = null;
        // Only the first bracketed year from 1900 to 2099 is taken and cut out, like "(1994)" or
        // "[1994]".
        var yearMatch = YearPattern().Match(name);
        if (yearMatch.Success)
        {
            // Group 1 is always four digits, so this parse can't fail.
            year = int.Parse(yearMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            name = name.Remove(yearMatch.Index, yearMatch.Length);
        }

        // "(Official Video)", "[HD]" and co are names' noise, not titles.
        name = Noise().Replace(name, " ");
        // Trimming dashes and dots clears what removing the year and noise leaves, as in "Weezer -
        // Buddy Holly -".
        name = Spaces().Replace(name.Replace('_', ' '), " ").Trim([' ', '-', '.']);

        // "Artist - Title" in the name wins; otherwise the file's own folder, unless it's the root,
        // is the best signal there is ("Weezer/Buddy Holly.mkv").
        string? artist = null;
        // Spaces on both sides keep hyphenated names like "Jay-Z" whole. The first " - " splits,
        // so the title keeps any later ones.
        var dash = name.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0)
        {
            artist = name[..dash].Trim();
            name = name[(dash + 3)..].Trim();
        }
        else if (Path.GetDirectoryName(path) is { } directory
                 && !string.Equals(Path.TrimEndingDirectorySeparator(directory), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
        {
            // Only the immediate folder is used: in "Weezer/Blue Album/x.mkv" the artist is "Blue
            // Album".
            artist = Path.GetFileName(directory);
        }

        // An empty title falls back to the raw file name. The year is kept either way.
        return new Parsed(string.IsNullOrWhiteSpace(artist) ? null : artist, name.Length > 0 ? name : Path.GetFileNameWithoutExtension(path), year);
    }

    [GeneratedRegex(@"[\(\[]((?:19|20)\d{2})[\)\]]")]
    private static partial Regex YearPattern();

    [GeneratedRegex(@"[\(\[][^\)\]]*(official|video|audio|lyric|visuali[sz]er|4k|hd|1080p|720p|remaster)[^\)\]]*[\)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Noise();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
