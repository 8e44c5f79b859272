/*
 * Derives tag strings from audio streams into a sorted, duplicate-free list, and maps video
 * dimensions to a resolution label.
 */
namespace Marquee.Server.Media;

public static class MediaTags
{
    public static List<string> Audio(IEnumerable<AudioStream> streams)
    {
        // The ordinal set merges tags across all streams, so two stereo AC3 tracks give just ac3
        // and stereo.
        var tags = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var audioStream in streams)
        {
            var codec = audioStream.Codec.ToLowerInvariant();
            // Unknown codecs pass through lowercased; any pcm-prefixed codec becomes pcm.
            tags.Add(codec switch { "dts" => "dts", "mlp" or "truehd" => "truehd", "eac3" => "eac3", "ac3" => "ac3", "aac" => "aac", "flac" => "flac", "opus" => "opus", "mp3" => "mp3",
                _ => codec.StartsWith("pcm", StringComparison.Ordinal) ? "pcm" : codec });
            var profileText = audioStream.Profile ?? "";
            if (profileText.Contains("Atmos", StringComparison.OrdinalIgnoreCase) || (audioStream.Title?.Contains("Atmos", StringComparison.OrdinalIgnoreCase) ?? false))
                tags.Add("atmos");
            if (codec == "dts" && (profileText.Contains("MA", StringComparison.Ordinal) || profileText.Contains("X", StringComparison.Ordinal)))
                tags.Add("dtshd");
            // Six or seven channels count as 5.1.
            tags.Add(audioStream.Channels >= 8 ? "7.1" : audioStream.Channels >= 6 ? "5.1" : "stereo");
        }
        return [.. tags];
    }

    /// <summary>
    /// Either dimension can promote: 1920x800 is 1080p by width; null width and height compare
    /// false, giving sd.
    /// </summary>
    public static string Resolution(int? width, int? height) =>
        width >= 3200 || height >= 2000 ? "4k" :
        width >= 1800 || height >= 1000 ? "1080p" :
        width >= 1200 || height >= 700 ? "720p" : "sd";
}
