/*
 * Holds two source-generated, case-insensitive regexes: one finds release tags such as resolution
 * or codec inside a name, the other matches names made up only of a placeholder title.
 */
using System.Text.RegularExpressions;

namespace Marquee.Server.Matching;

public static partial class AdvancedMatchingService
{
    /// <summary>
    /// The lookarounds only reject adjacent letters, so "web" matches in "Film.web.mkv" but not
    /// inside "website".
    /// </summary>
    [GeneratedRegex(
        @"(?<![a-z])(?:2160p|1080p|1080i|720p|576p|480p|4k|uhd|bluray|blu-ray|bdrip|brrip|web-?dl|webrip|web|hdtv|dvdrip|dvd|remux|x264|x265|h264|h 264|h265|hevc|xvid|divx|10bit|hdr|hdr10|dv|proper|repack|extended|unrated|uncut|imax|directors cut|multi|dual audio|dubbed|nl subs|ac3|dts|aac|truehd|atmos)(?![a-z])",
        RegexOptions.IgnoreCase)]
    private static partial Regex ReleaseMarker();

    /// <summary>
    /// Anchored at both ends, so "vts_01_1" matches but "movie 2" does not.
    /// </summary>
    [GeneratedRegex(@"^(?:movie|film|video|vts_\d+_\d+|main|feature)$", RegexOptions.IgnoreCase)]
    private static partial Regex GenericFileTitle();
}
