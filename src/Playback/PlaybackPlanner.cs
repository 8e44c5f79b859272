/*
 * Chooses between direct play, remux and transcode for one set of source streams and one client,
 * and returns a PlaybackPlan carrying reason and warning codes. Plan normalises codec names and
 * checks them against the client's lists. It then weighs subtitle burning, height and bitrate caps
 * and HDR tone mapping against the transcoding settings, which can switch these off with a warning
 * or make it throw PlaybackNotPossibleException. Audio can also be converted for volume levelling,
 * or because its codec is not in FragmentedMp4Audio. HeightForBitrate, FormatMbps and the name
 * helpers feed these decisions.
 */
using System.Globalization;
using Marquee.Server.Media;

namespace Marquee.Server.Playback;

/// <summary>
/// Decides, for one source file and one client, whether the file plays as it
/// is, is only repackaged, or has to be transcoded, and records why.
/// </summary>
public static class PlaybackPlanner
{
    /// <summary>Audio codecs that can be carried in a fragmented MP4 without re-encoding.</summary>
    public static readonly HashSet<string> FragmentedMp4Audio = new(StringComparer.OrdinalIgnoreCase)
    {
        "aac", "mp3", "mp2", "ac3", "eac3", "opus", "flac", "alac", "dts",
    };

    public static PlaybackPlan Plan(string container, string videoCodec, int? height, string dynamicRange,
        AudioStream audio, SubtitleStream subtitle, ClientCapabilities caps, TranscodingSettings settings,
        PlaybackRequestOptions options)
    {
        // A client that draws picture subtitles itself can still play the file directly.
        if (caps.PictureSubtitles && subtitle != null && !subtitle.IsText && subtitle.ExternalPath == null)
        {
            // The recursive call clears PictureSubtitles and passes no subtitle, so it cannot
            // reach this branch again. Only a direct-play result is kept; a remux or transcode
            // result is discarded and planning continues with the subtitle.
            var withoutSubtitle = Plan(container, videoCodec, height, dynamicRange, audio, null,
                caps with { PictureSubtitles = false }, settings, options);
            if (withoutSubtitle.Method == PlaybackMethod.DirectPlay)
                return withoutSubtitle with { SubtitleOnClient = true };
        }

        var reasons = new List<string>();
        var warnings = new List<string>();
        var canTranscode = settings.Mode != TranscodeMode.Off;

        // A null video codec counts as unsupported; otherwise aliases such as h265 or avc1 are
        // mapped before the case-insensitive lookup.
        var videoSupported = videoCodec != null
            && caps.VideoCodecs.Contains(NormalizeVideo(videoCodec), StringComparer.OrdinalIgnoreCase);
        if (!videoSupported)
            reasons.Add("video_codec:" + videoCodec);

        // Having no audio stream counts as supported. A listed codec still fails when it has more
        // channels than MaxAudioChannels, for example 6 against 2, and that is recorded under
        // audio_codec.
        var audioSupported = audio == null
            || (caps.AudioCodecs.Contains(NormalizeAudio(audio.Codec), StringComparer.OrdinalIgnoreCase)
                && (!caps.MaxAudioChannels.HasValue || audio.Channels <= caps.MaxAudioChannels.Value));
        if (!audioSupported)
            reasons.Add("audio_codec:" + audio.Codec);

        // Any image subtitle that reaches this point must be burned into the picture, which
        // requires transcoding the video.
        var burnSubtitle = subtitle != null && !subtitle.IsText;
        var reduceHeight = options.MaxHeight.HasValue && height.HasValue && height.Value > options.MaxHeight.Value;
        // The bitrate cap applies only when the cap is above zero, the source bitrate is known and
        // the source exceeds the cap.
        var reduceBitrate = options.MaxBitrate is long maxBitrate && maxBitrate > 0
            && options.SourceBitrate is long sourceBitrate && sourceBitrate > maxBitrate;
        var isHdr = dynamicRange == "HDR10" || dynamicRange == "HLG" || dynamicRange == "DV";

        // Without transcoding, the subtitle is dropped with a warning instead of failing playback.
        if (burnSubtitle && !canTranscode)
        {
            burnSubtitle = false;
            warnings.Add("image_subtitles_need_transcoding");
        }

        if (reduceHeight || reduceBitrate)
        {
            // The height and bitrate caps are dropped together under a single warning.
            if (!canTranscode || !settings.AllowQualityReduction)
            {
                reduceHeight = false;
                reduceBitrate = false;
                warnings.Add("quality_reduction_unavailable");
            }
        }

        // Tone mapping needs transcoding. In Auto it applies only to clients without HDR, and any
        // HdrHandling value other than Auto or Always turns it off.
        var toneMapRequired = isHdr && canTranscode && settings.Hdr switch
        {
            HdrHandling.Auto => !caps.Hdr,
            HdrHandling.Always => true,
            _ => false,
        };

        var transcodeVideo = !videoSupported || burnSubtitle || reduceHeight || reduceBitrate || toneMapRequired;
        // Only an unsupported video codec can reach this throw, because subtitle burning, quality
        // reduction and tone mapping were already switched off when transcoding is off.
        if (transcodeVideo && !canTranscode)
            throw new PlaybackNotPossibleException("video_codec_unsupported", videoCodec);

        if (burnSubtitle)
            reasons.Add("burn_subtitle");
        if (reduceHeight)
            reasons.Add($"quality:{options.MaxHeight}p");
        if (reduceBitrate)
            reasons.Add("bitrate:" + FormatMbps(options.MaxBitrate.Value));
        if (toneMapRequired)
            reasons.Add("hdr_to_sdr");

        var convertAudio = !audioSupported;
        // Audio conversion follows its own setting, independent of the transcode mode.
        if (convertAudio && !settings.AllowAudioConversion)
            throw new PlaybackNotPossibleException("audio_codec_unsupported", audio?.Codec);

        var levelVolume = audio != null && settings.Levelling switch
        {
            VolumeLevelling.WhenConverting => convertAudio,
            VolumeLevelling.Always => true,
            _ => false,
        };

        var audioConvertedAnyway = false;
        var clientLevelsVolume = false;
        // When levelling is wanted but the audio already plays, a client that levels volume takes
        // over the job. Otherwise the audio is converted only so it can be levelled, and
        // audioConvertedAnyway marks this.
        if (levelVolume && !convertAudio && caps.LevelsVolume)
        {
            levelVolume = false;
            clientLevelsVolume = true;
        }
        else if (levelVolume && !convertAudio)
        {
            convertAudio = true;
            audioConvertedAnyway = true;
            reasons.Add("volume_levelling");
        }

        var family = ContainerFamily(container);
        var containerSupported = family != null && caps.Containers.Contains(family, StringComparer.OrdinalIgnoreCase);
        // A non-default audio track rules out direct play unless the client can switch tracks.
        var audioTrackPlayable = options.AudioIsDefaultTrack || caps.SelectsAudioTrack;

        if (!transcodeVideo && !convertAudio && containerSupported && audioTrackPlayable)
        {
            // Warnings gathered above, such as a dropped subtitle or an unavailable quality
            // reduction, are kept in a direct-play plan.
            return new PlaybackPlan(PlaybackMethod.DirectPlay, false, false, false, false, null,
                reasons, warnings, false, false, "aac", clientLevelsVolume, false, null);
        }

        // Only one of these two reasons is recorded; an unplayable audio track is not noted when
        // the container already fails.
        if (!containerSupported)
            reasons.Add("container:" + container);
        else if (!audioTrackPlayable)
            reasons.Add("audio_track");

        // Audio that would otherwise be copied must have a codec in FragmentedMp4Audio. A codec
        // outside the set, such as truehd, is converted, or playback fails if conversion is
        // disabled.
        if (!convertAudio && audio != null && !FragmentedMp4Audio.Contains(NormalizeAudio(audio.Codec)))
        {
            if (!settings.AllowAudioConversion)
                throw new PlaybackNotPossibleException("audio_codec_unsupported", audio.Codec);
            convertAudio = true;
            audioConvertedAnyway = true;
            reasons.Add("audio_container:" + audio.Codec);
        }

        // eac3 is chosen only for audio converted for levelling or container reasons, with more
        // than two channels, on a client that lists eac3. In every other case, including audio the
        // client cannot decode, the target is aac.
        var audioTarget = audioConvertedAnyway && audio != null && audio.Channels > 2
            && caps.AudioCodecs.Contains("eac3", StringComparer.OrdinalIgnoreCase)
            ? "eac3"
            : "aac";

        if (!transcodeVideo)
        {
            return new PlaybackPlan(PlaybackMethod.Remux, false, convertAudio, false, false, null,
                reasons, warnings, levelVolume, audioConvertedAnyway, audioTarget, clientLevelsVolume, false, null);
        }

        int? targetHeight = reduceHeight ? options.MaxHeight : null;
        long? targetBitrate = null;
        if (reduceBitrate)
        {
            // Example: a 4 Mb/s cap maps to 720. That replaces a 1080 height cap on a 1080p source
            // but not a lower cap such as 480. The target bitrate becomes 3.4 Mb/s, and never
            // drops below 300 kb/s.
            var bitrateHeight = HeightForBitrate(options.MaxBitrate.Value);
            // An unknown source height makes this comparison false, so the height is then not
            // lowered.
            if (height > bitrateHeight && (!targetHeight.HasValue || targetHeight > bitrateHeight))
                targetHeight = bitrateHeight;
            targetBitrate = Math.Max(300_000L, (long)(options.MaxBitrate.Value * 0.85));
        }

        // The device ceiling only ever lowers the target and is checked last, so it overrides the
        // quality caps. It is skipped when the source height is unknown.
        if (caps.TranscodeMaxHeight is int deviceMax && deviceMax > 0 && height > deviceMax
            && (!targetHeight.HasValue || targetHeight > deviceMax))
        {
            targetHeight = deviceMax;
            reasons.Add($"device_limit:{deviceMax}p");
        }

        // For the transcode itself, an HDR source is tone mapped when Always is set or when the
        // client lacks HDR.
        var toneMap = isHdr && (settings.Hdr == HdrHandling.Always || !caps.Hdr);
        return new PlaybackPlan(PlaybackMethod.Transcode, true, convertAudio, burnSubtitle, toneMap, targetHeight,
            reasons, warnings, levelVolume, audioConvertedAnyway, audioTarget, clientLevelsVolume, false, targetBitrate);
    }

    /// <summary>The highest picture height worth sending at the given bitrate.</summary>
    public static int HeightForBitrate(long bitsPerSecond) => bitsPerSecond switch
    {
        >= 15_000_000 => 2160,
        >= 6_000_000 => 1080,
        >= 3_000_000 => 720,
        >= 1_200_000 => 480,
        _ => 360,
    };

    /// <summary>
    /// Whole megabits print with no decimals and other values with one decimal, for example
    /// 8_000_000 gives "8" and 2_500_000 gives "2.5". The invariant culture keeps a dot as the
    /// separator in the reason code.
    /// </summary>
    private static string FormatMbps(long bitsPerSecond)
    {
        var mbps = bitsPerSecond / 1e6;
        return mbps.ToString(bitsPerSecond % 1_000_000 == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);
    }

    public static string NormalizeVideo(string codec)
    {
        // Lower-casing happens before the switch, so unmapped names come back unchanged except for
        // case.
        var lower = codec.ToLowerInvariant();
        return lower switch
        {
            "h265" => "hevc",
            "avc" or "avc1" => "h264",
            _ => lower,
        };
    }

    public static string NormalizeAudio(string codec)
    {
        // Mapping dca to dts lets it match both the client lists and FragmentedMp4Audio.
        var lower = codec.ToLowerInvariant();
        return lower switch
        {
            "dca" => "dts",
            _ => lower,
        };
    }

    public static string ContainerFamily(string formatName)
    {
        // A null result makes Plan treat the container as unsupported.
        if (formatName == null)
            return null;
        // Substring tests let comma-separated format lists collapse into one family; these tests
        // are case-sensitive.
        if (formatName.Contains("mp4") || formatName.Contains("mov"))
            return "mp4";
        if (formatName.Contains("matroska") || formatName.Contains("webm"))
            return "mkv";
        // Any other name keeps only its first comma-separated entry, and mpegts is renamed ts.
        var first = formatName.Split(',')[0];
        return first switch
        {
            "mpegts" => "ts",
            "avi" => "avi",
            _ => first,
        };
    }
}
