using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Marquee.Server.Media;

/// <summary>One audio track of a file, as ffprobe reports it. Index is ffprobe's absolute stream index.</summary>
public sealed record AudioStream(
    int Index, string Codec, string? Language, string? Title, int Channels, string? ChannelLayout,
    bool Default, long? Bitrate, string? Profile);

/// <summary>
/// One subtitle track: embedded in the file (Index from ffprobe, no ExternalPath) or a file of its own
/// (Index -1, ExternalPath set). Source is "embedded", "local" (beside the video) or "opensubtitles".
/// </summary>
public sealed record SubtitleStream(
    int Index, string Codec, string? Language, string? Title, bool Forced, bool Default, bool HearingImpaired,
    string? ExternalPath, string Source)
{
    /// <summary>Codecs that can be turned into WebVTT/SRT; picture subtitles (PGS, VobSub) cannot.</summary>
    private static readonly HashSet<string> TextCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "subrip", "srt", "ass", "ssa", "webvtt", "vtt", "mov_text", "text", "microdvd", "subviewer", "ttml",
    };

    /// <summary>True for text subtitles, which can be converted and sent to any player.</summary>
    [JsonIgnore]
    public bool IsText => TextCodecs.Contains(Codec);

    /// <summary>
    /// A stable id that is safe in a URL or file name: "e{index}" for an embedded track, "x" plus a
    /// hash of the path for a file, so it stays the same between scans.
    /// </summary>
    [JsonIgnore]
    public string Key => ExternalPath is null
        ? "e" + Index
        : "x" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ExternalPath)))[..12].ToLowerInvariant();
}

/// <summary>What ffprobe found in a file. Duration is in seconds, Bitrate in bits per second.</summary>
public sealed record ProbeResult(
    string? Container, double? Duration, long? Bitrate, string? VideoCodec, string? VideoProfile,
    int? Width, int? Height, int? BitDepth, string DynamicRange,
    List<AudioStream> Audio, List<SubtitleStream> Subtitles)
{
    /// <summary>Music tags, or null when the file carries none.</summary>
    public MusicTags? Music { get; init; }

    /// <summary>The recording time the camera wrote into the container.</summary>
    public DateTime? CreatedAtUtc { get; init; }

    /// <summary>The capture place as an ISO 6709 string, e.g. "+52.3676+004.9041/".</summary>
    public string? Location { get; init; }

    /// <summary>The camera or phone that made the recording.</summary>
    public string? Camera { get; init; }
}

/// <summary>The file kinds a library scan picks up, by extension (with the dot, any case).</summary>
public static class MediaExtensions
{
    public static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mkv", ".mp4", ".m4v", ".avi", ".mov", ".wmv", ".mpg", ".mpeg", ".ts", ".m2ts", ".mts", ".webm", ".flv",
        ".vob", ".ogv", ".3gp", ".divx",
    };

    public static readonly HashSet<string> Audio = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".flac", ".m4a", ".m4b", ".aac", ".ogg", ".oga", ".opus", ".wav", ".wma", ".alac", ".aiff", ".aif",
        ".ape", ".wv", ".mka",
    };

    public static readonly HashSet<string> Subtitle = new(StringComparer.OrdinalIgnoreCase)
    {
        ".srt", ".ass", ".ssa", ".vtt", ".sub", ".sup", ".idx",
    };

    /// <summary>Folder names never walked into: system, NAS and tool folders.</summary>
    public static readonly HashSet<string> IgnoredFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "@eaDir", "#recycle", "$RECYCLE.BIN", "System Volume Information", "lost+found", ".Trash", ".trickplay",
        "@Recycle", "#snapshot", ".@__thumb",
    };
}

/// <summary>How a library kind is organised.</summary>
public static class LibraryKinds
{
    /// <summary>Kinds whose folders are the albums: photos and other videos.</summary>
    public static bool ByFolder(Data.LibraryKind kind) => kind is Data.LibraryKind.Photos or Data.LibraryKind.OtherVideos;

    /// <summary>Kinds matched against the metadata service; the library's MinAge applies to their items.</summary>
    public static bool ByMetadata(Data.LibraryKind kind) => kind is Data.LibraryKind.Movies or Data.LibraryKind.Shows;
}

/// <summary>The kinds of recommendation row. Enum.GetValues gives the order the settings page shows.</summary>
public enum RecommendationType { RecentlyAdded, RecentlyReleased, TopUnwatched, TopInGenre, TopByActor, Seasonal, RecentlyWatched }

/// <summary>Order of a folder library: by name, newest added first, or by date taken.</summary>
public enum FolderSort { TakenAsc, TakenDesc, Name, Added }

/// <summary>Layout of a folder library's root: dated days or one tile per folder.</summary>
public enum FolderLayout { Days, Tiles }
