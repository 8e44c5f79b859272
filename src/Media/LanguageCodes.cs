namespace Marquee.Server.Media;

public static class LanguageCodes
{
    static readonly Dictionary<string, string> Map = Build();

    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var lower = code.Trim().ToLowerInvariant();

        // BCP 47 tags like "en-us" — the language prefix is what matches.
        var dash = lower.IndexOfAny(['-', '_']);
        if (dash > 0) lower = lower[..dash];

        // Checked after the prefix cut, so "und-Latn" also yields null.
        if (lower is "und" or "unk" or "mul" or "zxx" or "mis") return null; // unknown/none
        return Map.TryGetValue(lower, out var iso1) ? iso1
            : lower.Length == 2 ? lower // assume it's already an ISO 639-1 code
            : null;
    }

    /// <summary>
    /// Two unknown or empty codes are not the same.
    /// </summary>
    public static bool Same(string? a, string? b) =>
        Normalize(a) is { } x && x == Normalize(b);

    /// <summary>The first three-letter code the table lists for a two-letter one
    /// (the bibliographic <c>dut</c> for <c>nl</c>), or the input itself when the
    /// table has none.</summary>
    public static string ToThreeLetter(string twoLetter) =>
        Map.FirstOrDefault(kv => kv.Key.Length == 3 && kv.Value == twoLetter).Key ?? twoLetter;

    static Dictionary<string, string> Build()
    {
        // ISO 639-1 -> every code TMDB or a release might use (both iso2 and iso3).
        var table = new (string Iso1, string[] Others)[]
        {
            ("nl", ["dut", "nld", "dutch", "nederlands", "flemish"]),
            ("en", ["eng", "english"]),
            ("de", ["ger", "deu", "german", "deutsch"]),
            ("fr", ["fre", "fra", "french", "francais", "français"]),
            ("es", ["spa", "spanish", "espanol", "español"]),
            ("it", ["ita", "italian", "italiano"]),
            ("pt", ["por", "portuguese"]),
            ("sv", ["swe", "swedish"]),
            ("da", ["dan", "danish"]),
            ("no", ["nor", "nob", "nno", "norwegian", "nb", "nn"]),
            ("fi", ["fin", "finnish"]),
            ("pl", ["pol", "polish"]),
            ("tr", ["tur", "turkish"]),
            ("ru", ["rus", "russian"]),
            ("uk", ["ukr", "ukrainian"]),
            ("ja", ["jpn", "japanese"]),
            ("ko", ["kor", "korean"]),
            ("zh", ["chi", "zho", "chinese"]),
            ("ar", ["ara", "arabic"]),
            ("hi", ["hin", "hindi"]),
            ("cs", ["cze", "ces", "czech"]),
            ("hu", ["hun", "hungarian"]),
            ("el", ["gre", "ell", "greek"]),
            ("he", ["heb", "hebrew"]),
            ("ro", ["rum", "ron", "romanian"]),
            ("th", ["tha", "thai"]),
            ("id", ["ind", "indonesian"]),
            ("vi", ["vie", "vietnamese"]),
        };

        var map = new Dictionary<string, string>();
        foreach (var (iso1, others) in table)
        {
            map[iso1] = iso1;
            // The indexer overwrites rather than throwing, so a code listed under two rows maps to
            // the later one. "nb" and "nn" map to "no".
            foreach (var other in others) map[other] = iso1;
        }
        return map;
    }
}
