/*
 * Turns media file and folder names into title, year, season and episode numbers and TMDB/IMDB
 * ids, using source-generated regexes and no shared state. ParseEpisode takes title, year and TMDB
 * id from the show folder, then tries the SxxEyy pattern, then NxNN, and only when the parent
 * folder names a season does it accept a bare leading number. ParseMovie reads the file stem and
 * falls back to the folder name. Both go through ParseTitleYear, which removes id tags, cuts at a
 * year, then cuts at the first release-quality token.
 */
using System.Text.RegularExpressions;

namespace Marquee.Server.Media;

public static partial class FilenameParser
{
    public static EpisodeName? ParseEpisode(string filePath, string showFolder)
    {
        var stem = Path.GetFileNameWithoutExtension(filePath);
        // Trailing separators are trimmed so GetFileName returns the folder's own name instead of
        // an empty string.
        var fallback = ParseTitleYear(Path.GetFileName(showFolder.TrimEnd('\\', '/')));
        var showTmdbId = FindTmdbId(Path.GetFileName(showFolder.TrimEnd('\\', '/')));
        int? seasonFromFolder = null;
        var dir = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
        var sf = SeasonFolder().Match(dir);
        // SeasonFolder must match the whole folder name: "Season 02" gives 2, while "Season 2
        // Extras" gives nothing. A "Specials" folder counts as season 0.
        if (sf.Success) seasonFromFolder = int.Parse(sf.Groups["n"].Value);
        else if (dir.Equals("Specials", StringComparison.OrdinalIgnoreCase)) seasonFromFolder = 0;

        var m = SxxEyy().Match(stem);
        if (m.Success)
        {
            var s = int.Parse(m.Groups["s"].Value);
            var e = int.Parse(m.Groups["e"].Value);
            // The end episode is kept only when it is greater than the start: "S01E02E03" gives
            // 2–3, but "S01E05-E03" gives episode 5 alone. A null e2 also compares false and
            // yields null.
            int? e2 = m.Groups["e2"].Success ? int.Parse(m.Groups["e2"].Value) : null;
            return new(fallback.Title, fallback.Year, s, e, e2 > e ? e2 : null, showTmdbId);
        }
        // NxNN reads forms like "1x05-06" as season 1, episodes 5–6. The lookbehind stops it from
        // starting inside a longer number.
        m = NxNN().Match(stem);
        if (m.Success)
        {
            var s = int.Parse(m.Groups["s"].Value);
            var e = int.Parse(m.Groups["e"].Value);
            int? e2 = m.Groups["e2"].Success ? int.Parse(m.Groups["e2"].Value) : null;
            return new(fallback.Title, fallback.Year, s, e, e2 > e ? e2 : null, showTmdbId);
        }
        // A bare number is trusted only with a season from the folder: "Season 3/07 - Pilot.mkv"
        // gives S3E7.
        if (seasonFromFolder is int s0)
        {
            m = LeadingEpisode().Match(stem);
            if (m.Success)
                return new(fallback.Title, fallback.Year, s0, int.Parse(m.Groups["e"].Value), null, showTmdbId);
        }
        return null;
    }

    /// <summary>
    /// Title, year and ids of a movie file: "Heat (1995) [tmdbid-949].mkv" gives ("Heat", 1995, 949, null).
    /// A generic file name ("movie.mkv", "VTS_01_1.vob") or one with no title left takes the folder's name
    /// instead; ids are looked for in the file name, then the folder name.
    /// </summary>
    public static MovieName ParseMovie(string filePath)
    {
        var stem = Path.GetFileNameWithoutExtension(filePath);
        var folder = Path.GetFileName(Path.GetDirectoryName(filePath) ?? "");
        var parsed = ParseTitleYear(stem);
        if ((GenericFileName().IsMatch(stem.Trim()) || parsed.Title.Length == 0) && folder.Length > 0)
            parsed = ParseTitleYear(folder);
        return new MovieName(parsed.Title, parsed.Year,
            FindTmdbId(stem) ?? FindTmdbId(folder), FindImdbId(stem) ?? FindImdbId(folder));
    }

    // "Show Name (2019)" -> ("Show Name", 2019); "Show.Name.2019.1080p.WEB" -> ("Show Name", 2019); "Show Name" -> ("Show Name", null)
    public static (string Title, int? Year) ParseShowFolder(string folderName)
    {
        var p = ParseTitleYear(folderName);
        return (p.Title, p.Year);
    }

    public static int? FindTmdbId(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = TmdbTag().Match(text);
        // Digits too long for an int make TryParse fail, so the result is null.
        return m.Success && int.TryParse(m.Groups["id"].Value, out var v) ? v : null;
    }

    public static string? FindImdbId(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var m = ImdbTag().Match(text);
        // The id is lowercased, so "TT1234567" returns "tt1234567".
        return m.Success ? m.Groups["id"].Value.ToLowerInvariant() : null;
    }

    // Lowercased, article-stripped sort key: "The Bear" -> "bear".
    public static string SortTitle(string title)
    {
        var t = title.Trim();
        foreach (var article in new[] { "the ", "a ", "an ", "de ", "het ", "een " })
            if (t.StartsWith(article, StringComparison.OrdinalIgnoreCase) && t.Length > article.Length)
            { t = t[article.Length..]; break; }
        return t.ToLowerInvariant();
    }

    private sealed record TitleYear(string Title, int? Year);

    private static TitleYear ParseTitleYear(string raw)
    {
        // Id tags become spaces first, so digits inside an id are never read as a year.
        var working = IdTags().Replace(raw, " ");
        int? year = null;

        // Year wins when it's bracketed — titles themselves can be years ("Updated(2023)").
        var byear = BracketYear().Match(working);
        if (byear.Success)
        {
            year = int.Parse(byear.Groups["y"].Value);
            // Everything from the bracket onward, including later tags, is dropped from the title.
            working = working[..byear.Index];
        }
        else
        {
            working = working.Replace('.', ' ').Replace('_', ' ');
            Match? lastYear = null;
            // The last loose year after index 0 wins. "Blade.Runner.2049.2017.1080p" gives year
            // 2017 and title "Blade Runner 2049".
            foreach (Match ym in LooseYear().Matches(working))
                if (ym.Index > 0) lastYear = ym;   // leading year belongs to the title ("2012")
            if (lastYear is not null)
            {
                year = int.Parse(lastYear.Groups["y"].Value);
                working = working[..lastYear.Index];
            }
        }

        // This repeats the dot and underscore replacement because the bracketed-year branch
        // skipped it.
        working = working.Replace('.', ' ').Replace('_', ' ');
        var junk = Junk().Match(working);
        // A junk token at index 0 is not cut, so the title does not become empty.
        if (junk.Success && junk.Index > 0) working = working[..junk.Index];
        working = Spaces().Replace(working, " ").Trim(' ', '-', '[', '(', ',');
        // A year outside 1888–2100 is returned as null, but the title has already been cut at it.
        return new(working, year is >= 1888 and <= 2100 ? year : null);
    }

    // --- episode patterns ---
    [GeneratedRegex(@"[Ss](?<s>\d{1,4})[ ._-]*[Ee](?<e>\d{1,4})(?:[ ._-]*(?:-[ ._-]*)?[Ee]?(?<e2>\d{1,4})(?!\d|p|(?i:i|bit)))?")] private static partial Regex SxxEyy();
    [GeneratedRegex(@"(?<![\dx])(?<s>\d{1,2})x(?<e>\d{2,3})(?:-(?:\d{1,2}x)?(?<e2>\d{2,3}))?(?!\d)", RegexOptions.IgnoreCase)] private static partial Regex NxNN();
    /// <summary>
    /// An optional word prefix is allowed, so "ep 07" gives 7. The lookahead rejects numbers longer
    /// than three digits.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:episode|ep|e|aflevering|afl)[ ._-]*)?(?<e>\d{1,3})(?!\d)", RegexOptions.IgnoreCase)] private static partial Regex LeadingEpisode();
    [GeneratedRegex(@"^(?:season|seizoen|staffel|saison|s)[ ._-]*(?<n>\d{1,4})$", RegexOptions.IgnoreCase)] private static partial Regex SeasonFolder();

    // --- title/year ---
    [GeneratedRegex(@"[\(\[](?<y>(?:18|19|20)\d{2})[\)\]]")] private static partial Regex BracketYear();
    /// <summary>
    /// The lookarounds stop a year being read out of a longer digit run or a resolution like
    /// "2010p".
    /// </summary>
    [GeneratedRegex(@"(?<![\d])(?<y>(?:19|20)\d{2})(?![\dp])")] private static partial Regex LooseYear();
    [GeneratedRegex(@"[\{\[](?:tmdb|tmdbid|imdb|imdbid|tvdb|tvdbid)[-=][^\}\]]*[\}\]]", RegexOptions.IgnoreCase)] private static partial Regex IdTags();
    [GeneratedRegex(@"[\{\[](?:tmdb|tmdbid)[-=](?<id>\d+)[\}\]]", RegexOptions.IgnoreCase)] private static partial Regex TmdbTag();
    [GeneratedRegex(@"(?<id>tt\d{7,9})", RegexOptions.IgnoreCase)] private static partial Regex ImdbTag();
    /// <summary>
    /// Tokens match only between non-letters, so "web" inside "webster" is not cut.
    /// </summary>
    [GeneratedRegex(@"(?<![a-z])(?:2160p|1080p|1080i|720p|576p|480p|4k|uhd|bluray|blu-ray|bdrip|brrip|web-?dl|webrip|web|hdtv|dvdrip|dvd|remux|x264|x265|h264|h 264|h265|hevc|xvid|divx|10bit|hdr|hdr10|dv|proper|repack|extended|unrated|uncut|imax|directors cut|multi|dual audio|dubbed|nl subs|ac3|dts|aac|truehd|atmos)(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex Junk();
    /// <summary>
    /// Must match the whole trimmed stem, so "movie night" still counts as a real title.
    /// </summary>
    [GeneratedRegex(@"^(?:movie|film|video|vts_\d+_\d+|main|feature)$", RegexOptions.IgnoreCase)] private static partial Regex GenericFileName();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();
}
