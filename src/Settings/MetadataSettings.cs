namespace Marquee.Server.Settings;

/// <summary>
/// Everything that happens to media after it is on disk: looking it up, translating it, and keeping that up to date.
/// </summary>
public sealed class MetadataSettings : ISettingsSection
{
    /// <summary>
    /// The name this section is stored under.
    /// </summary>
    public static string Key => "metadata";

    /// <summary>
    /// These are names of secret entries, not the keys themselves. The OpenSubtitles entries sit
    /// under "subtitles." even though this section owns them.
    /// </summary>
    public const string TmdbSecret = "metadata.tmdbKey";
    public const string OmdbSecret = "metadata.omdbKey";
    public const string FanartSecret = "metadata.fanartKey";
    public const string OpenSubtitlesKeySecret = "subtitles.osApiKey";
    public const string OpenSubtitlesPasswordSecret = "subtitles.osPassword";

    /// <summary>
    /// How much time passes before the whole library is rescanned. Set to 0 to disable scheduled scans and rely on
    /// manual ones.
    /// </summary>
    public int ScanIntervalHours { get; set; } = 6;

    /// <summary>Uses fanart.tv's artwork where available. Needs a key.</summary>
    public bool FanartArtwork { get; set; } = true;

    /// <summary>
    /// Keeps collections up to date automatically when a film's collection gains another member.
    /// </summary>
    public bool AutoCollections { get; set; } = true;

    /// <summary>The smallest set worth creating. A franchise's own second film is the minimum, so that is the default.</summary>
    public int CollectionMinItems { get; set; } = 2;

    /// <summary>
    /// On by default.
    /// </summary>
    public bool LookupPlaces { get; set; } = true;

    /// <summary>
    /// Language-region form, for example "en-US". The region is repeated separately in Country.
    /// </summary>
    public string Language { get; set; } = "en-US";

    public string Country { get; set; } = "US";

    /// <summary>
    /// The subtitle languages viewers can select, in the order they are offered.
    /// </summary>
    public List<string> SubtitleLanguages { get; set; } = [];

    /// <summary>
    /// Empty means no account. The matching password lives under OpenSubtitlesPasswordSecret, not
    /// here.
    /// </summary>
    public string OpenSubtitlesUsername { get; set; } = "";

    /// <summary>
    /// On by default.
    /// </summary>
    public bool IncludeProfileLanguages { get; set; } = true;

    /// <summary>The viewer-facing switch on OpenSubtitles, beside the administrator's key in Settings.</summary>
    public bool ViewersSearchSubtitles { get; set; } = true;

    /// <summary>Anything carrying the machine-translated flag is not offered.</summary>
    public bool SkipMachineTranslated { get; set; }
}
