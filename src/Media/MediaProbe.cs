using System.Globalization;
using System.Text.Json;

namespace Marquee.Server.Media;

/// <summary>
/// Music tags read from the container metadata. Only the fields we actually cache are modelled; everything else in the
/// ffprobe output is ignored.
/// </summary>
public sealed record MusicTags(string? Title, string? Artist, string? AlbumArtist, string? Album,
    int? Track, int? Disc, int? Year, List<string> Genres, bool HasCover, bool Compilation, string? Comment = null, string? Composer = null);

/// <summary>
/// Runs ffprobe and maps the result onto the library vocabulary. Kept separate from the service that consumes it so the
/// parsing is testable without spawning processes.
/// </summary>
public sealed class MediaProbe(FfmpegTools tools)
{
    /// <summary>
    /// Runs ffprobe with a two-minute limit. A non-zero exit throws InvalidDataException carrying
    /// the last stderr line, so callers see ffprobe's own error instead of a JSON failure on empty
    /// output.
    /// </summary>
    public async Task<ProbeResult> ProbeAsync(string path, CancellationToken ct)
    {
        var result = await FfmpegTools.RunAsync(tools.FfprobePath,
        [
            "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path,
        ], TimeSpan.FromMinutes(2), ct);

        if (result.ExitCode != 0)
        {
            throw new InvalidDataException(FfmpegTools.LastLine(result.StdErr));
        }
        return Parse(result.StdOut);
    }

    /// <summary>
    /// Parsing is kept separate from running ffprobe. Missing sections give nulls or empty lists,
    /// not exceptions. Only malformed JSON throws, from JsonDocument.Parse.
    /// </summary>
    internal static ProbeResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A default JsonElement has ValueKind Undefined, which is why every read from format below
        // checks for Object first.
        var format = root.TryGetProperty("format", out var f) ? f : default;
        var container = format.ValueKind == JsonValueKind.Object ? Str(format, "format_name") : null;
        // ffprobe prints duration and bit_rate as strings, hence Dbl and Lng. If the format
        // carries no duration, the first video stream's own duration fills it in.
        var duration = format.ValueKind == JsonValueKind.Object ? Dbl(format, "duration") : null;
        var bitrate = format.ValueKind == JsonValueKind.Object ? Lng(format, "bit_rate") : null;

        // Range starts as SDR, so an audio-only file still reports SDR.
        string? videoCodec = null, videoProfile = null, range = "SDR";
        int? width = null, height = null, bitDepth = null;

        var audio = new List<AudioStream>();
        var subs = new List<SubtitleStream>();

        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var s in streams.EnumerateArray())
            {
                var type = Str(s, "codec_type");
                var codec = Str(s, "codec_name") ?? "unknown";
                var index = s.TryGetProperty("index", out var i) ? i.GetInt32() : 0;
                var tags = s.TryGetProperty("tags", out var t) ? t : default;
                var disp = s.TryGetProperty("disposition", out var d) ? d : default;

                // Only a disposition value of exactly 1 counts. A missing disposition or a 0 reads
                // as false.
                bool Flag(string name) =>
                    disp.ValueKind == JsonValueKind.Object && disp.TryGetProperty(name, out var v) && v.GetInt32() == 1;

                var lang = tags.ValueKind == JsonValueKind.Object ? Str(tags, "language") : null;
                var title = tags.ValueKind == JsonValueKind.Object ? Str(tags, "title") : null;

                switch (type)
                {
                    case "video":
                        // Cover art comes back as an attached_pic "stream"; it is not really video and must not move
                        // the track's width/height.
                        if (videoCodec is not null || Flag("attached_pic")) { continue; }
                        videoCodec = codec;
                        videoProfile = Str(s, "profile");
                        width = Int(s, "width");
                        height = Int(s, "height");
                        var pix = Str(s, "pix_fmt") ?? "";
                        // The bit depth is read from the pixel format name: "yuv420p10le" gives
                        // 10, "yuv420p12le" gives 12, anything else gives 8. The "10" test runs
                        // first.
                        bitDepth = pix.Contains("10") ? 10 : pix.Contains("12") ? 12 : 8;
                        range = DetectRange(s);
                        // ??= keeps the container duration whenever the format supplied one.
                        duration ??= Dbl(s, "duration");
                        break;

                    case "audio":
                        // Audio tracks keep ffprobe's absolute stream index. A language that
                        // Normalize leaves null keeps the raw tag. A missing channel count is
                        // taken as stereo (2).
                        audio.Add(new AudioStream(
                            Index: index,
                            Codec: codec,
                            Language: LanguageCodes.Normalize(lang) ?? lang,
                            Title: title,
                            Channels: Int(s, "channels") ?? 2,
                            ChannelLayout: Str(s, "channel_layout"),
                            Default: Flag("default"),
                            Bitrate: Lng(s, "bit_rate"),
                            Profile: Str(s, "profile")));
                        break;

                    case "subtitle":
                        // Forced and SDH come from either the disposition or the title. "forced"
                        // matches in any case, but "SDH" matches only in capitals.
                        var forced = Flag("forced") || (title?.Contains("forced", StringComparison.OrdinalIgnoreCase) ?? false);
                        var hi = Flag("hearing_impaired") || (title?.Contains("SDH", StringComparison.Ordinal) ?? false);
                        // Path null with Source "embedded" marks a track inside the container
                        // rather than a separate file.
                        subs.Add(new SubtitleStream(
                            Index: index,
                            Codec: codec,
                            Language: LanguageCodes.Normalize(lang) ?? lang,
                            Title: title,
                            Forced: forced,
                            Default: Flag("default"),
                            HearingImpaired: hi,
                            ExternalPath: null,
                            Source: "embedded"));
                        break;
                }
            }
        }

        // Container-level tags sit on the format too and are almost always the only place a tag editor wrote them.
        var tag = format.ValueKind == JsonValueKind.Object && format.TryGetProperty("tags", out var ft)
               && ft.ValueKind == JsonValueKind.Object ? ft : default;
        var madeUtc = (DateTime?)null;
        string? gps = null, camera = null;
        if (tag.ValueKind == JsonValueKind.Object)
        {
            // Both DateTimeStyles flags make a timestamp without an offset count as UTC, and one
            // with an offset is converted. Dates in 1970 or 1971 are dropped.
            if (Str(tag, "creation_time") is { } creationTime
                && DateTime.TryParse(creationTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when)
                && when.Year > 1971)
            {
                madeUtc = when; // matroska uses epoch-ish defaults; 1970 is never a real capture date
            }
            // ISO 6709: ±DD.DDDD±DDD.DDDD, with an optional altitude.
            gps = Str(tag, "com.apple.quicktime.location.ISO6709") ?? Str(tag, "location");
            // Apple keys are tried first, then generic ones, then Android's. The first non-null
            // value wins for make and model separately.
            var make = Str(tag, "com.apple.quicktime.make") ?? Str(tag, "make") ?? Str(tag, "com.android.manufacturer");
            var body = Str(tag, "com.apple.quicktime.model") ?? Str(tag, "model") ?? Str(tag, "com.android.model");
            camera = PhotoInfo.CameraName(make, body);
        }

        // Music lives in the same standard keys for every codec family: Vorbis comments in FLAC/Opus/Ogg, iTunes atoms in
        // M4A, ID3v2 frames in MP3 (which ffprobe folds up to the same names). The cover is an attached_pic stream that
        // sits in the video list.
        var tagSets = new List<JsonElement>();
        if (tag.ValueKind == JsonValueKind.Object)
        {
            tagSets.Add(tag); // format-level tags are what a lone .mp3 carries
        }
        var hasCover = false;
        // Second pass over the streams. Audio-stream tags are appended after the format tags, so
        // format-level values win in ReadMusicTags.
        if (root.TryGetProperty("streams", out var all))
        {
            foreach (var st in all.EnumerateArray())
            {
                if (Str(st, "codec_type") == "audio" && st.TryGetProperty("tags", out var tt) && tt.ValueKind == JsonValueKind.Object)
                {
                    tagSets.Add(tt);
                }
                // This includes the attached_pic streams the first loop skipped, and any of them
                // sets hasCover.
                hasCover |= Str(st, "codec_type") == "video" && st.TryGetProperty("disposition", out var dd)
                         && dd.TryGetProperty("attached_pic", out var ap) && ap.GetInt32() == 1;
            }
        }
        var music = ReadMusicTags(tagSets, hasCover);

        return new ProbeResult(container, duration, bitrate, videoCodec, videoProfile, width, height, bitDepth, range, audio, subs)
        {
            Music = music,
            CreatedAtUtc = madeUtc,
            Location = gps,
            Camera = camera,
        };
    }

    /// <summary>
    /// Dolby Vision side data beats the transfer characteristic, so a DV stream with a PQ transfer
    /// still reports "DV". A missing transfer is SDR.
    /// </summary>
    private static string DetectRange(in JsonElement s)
    {
        // Dolby Vision rides along as side data rather than as a codec.
        if (s.TryGetProperty("side_data_list", out var side))
        {
            foreach (var sd in side.EnumerateArray())
            {
                if ((Str(sd, "side_data_type") ?? "").Contains("DOVI", StringComparison.OrdinalIgnoreCase)) { return "DV"; }
            }
        }
        return Str(s, "color_transfer") switch
        {
            "smpte2084" => "HDR10",
            "arib-std-b67" => "HLG",
            _ => "SDR",
        };
    }

    /// <summary>
    /// Pulls the music-relevant tags out of the container tag maps. Tag names differ by codec (<c>album_artist</c> in
    /// Vorbis/ffmpeg's normalisation, <c>ALBUMARTIST</c> raw in ID3, <c>aART</c> in M4A) — ffprobe normalises all three
    /// to lower-case canonical ids, so a case-insensitive lookup across the known aliases is enough.
    /// </summary>
    internal static MusicTags? ReadMusicTags(List<JsonElement> sets, bool hasCover)
    {
        // Returns the first non-blank string, trimmed, found in set order, with names compared
        // case-insensitively. Non-string values are skipped.
        string? Tag(params string[] names)
        {
            foreach (var set in sets)
            {
                foreach (var p in set.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.String) { continue; }
                    if (!names.Any(n => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) { continue; }
                    if (!string.IsNullOrWhiteSpace(p.Value.GetString())) { return p.Value.GetString()!.Trim(); }
                }
            }
            return null;
        }

        var title = Tag("title");
        var artist = Tag("artist");
        var album = Tag("album");

        // Nothing worth keeping, but a lone JPEG/PNG track still needs a (null-everything) record so the cover art is
        // reachable. A file with no tags at all and no cover isn't music as far as we can tell.
        if (title is null && artist is null && album is null)
        {
            if (!hasCover) { return null; }
            return new MusicTags(null, null, null, null, null, null, null, [], true, false);
        }

        // The year comes from the first four characters: "2019-05-03" gives 2019. "19" gives null,
        // and so does "0999", because the year must exceed 1000.
        var rawDate = Tag("date", "year", "originaldate", "TDOR", "TYER");
        int? year = null;
        int y;
        if (rawDate is not null && rawDate.Length >= 4 && int.TryParse(rawDate.AsSpan(0, 4), NumberStyles.Integer, CultureInfo.InvariantCulture, out y) && y > 1000)
        {
            year = y;
        }

        // "Rock/Pop;rock" gives ["Rock", "Pop"]. Entries over 60 characters are dropped and at
        // most five are kept, in order.
        var genres = (Tag("genre") ?? "").Split([';', '/', '\0'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(g => g is { Length: > 0 and <= 60 })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        var comp = Tag("compilation", "TCMP", "cpil");
        // Only "1", "true" and "True" count. "TRUE" or "yes" leave compilation false.
        var compilation = comp is "1" or "true" or "True";

        // Comment is cut to at most 4000 characters. Composer falls back to a narrator tag.
        return new MusicTags(
            Title: title,
            Artist: artist,
            AlbumArtist: Tag("album_artist", "albumartist", "album artist", "TPE2"),
            Album: album,
            Track: ParsePosition(Tag("track", "tracknumber")),
            Disc: ParsePosition(Tag("disc", "discnumber")),
            Year: year,
            Genres: genres,
            HasCover: hasCover,
            Compilation: compilation,
            Comment: Tag("description", "synopsis", "comment", "DESC")?[..Math.Min(Tag("description", "synopsis", "comment", "DESC")!.Length, 4000)],
            Composer: Tag("composer", "narrator", "TCOM"));
    }

    /// <summary>"3/12" → 3. Some taggers zero-pad ("03") — "03/12" must not parse as octal-ish and must not blow up.</summary>
    internal static int? ParsePosition(string? v)
    {
        // "03/12" gives 3 and "12" gives 12. Null, blank, zero or negative values give null.
        var head = v?.Split('/')[0].Trim();
        return int.TryParse(head, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : null;
    }

    /// <summary>
    /// A property that is present but not a string, such as a number, reads as null.
    /// </summary>
    private static string? Str(in JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON numbers are read. GetInt32 throws on a number that does not fit in an int.
    /// </summary>
    private static int? Int(in JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    /// <summary>
    /// The string is parsed with the invariant culture: "5025.120000" gives 5025.12. Unparsable
    /// text gives null.
    /// </summary>
    private static double? Dbl(in JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// bit_rate arrives as a string such as "8000000". Non-numeric text gives null.
    /// </summary>
    private static long? Lng(in JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && long.TryParse(v.GetString(), out var d) ? d : null;
}
