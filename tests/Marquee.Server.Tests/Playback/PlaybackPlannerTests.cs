/*
 * Calls the planner with a browser-like client and varied sources, then checks the chosen method,
 * the encode flags, the target audio codec and the reason codes. Plan fixes the source height at
 * 1080, so each test varies only container, codec, dynamic range, audio, client and settings.
 */
using Marquee.Server.Media;
using Marquee.Server.Playback;

namespace Marquee.Server.Tests.Playback;

/// <summary>The planner's choice between direct play, remux and transcode, and what it does to audio and HDR.</summary>
public sealed class PlaybackPlannerTests
{
    /// <summary>
    /// Takes H.264 video, AAC, MP3, Opus and FLAC audio and only the MP4 container; tests make
    /// variants of it with with-expressions.
    /// </summary>
    static readonly ClientCapabilities Browser = new(["h264"], ["aac", "mp3", "opus", "flac"], ["mp4"]);

    /// <summary>
    /// An audio stream of the given codec and channel count, with all other fields fixed.
    /// </summary>
    static AudioStream Audio(string codec, int channels = 2) => new(1, codec, "eng", null, channels, null, true, null, null);

    static PlaybackPlan Plan(string container, string video, string range, AudioStream? audio, ClientCapabilities caps,
        TranscodingSettings? settings = null, int? maxHeight = null) =>
        PlaybackPlanner.Plan(container, video, 1080, range, audio!, null!, caps, settings ?? new TranscodingSettings(),
            new PlaybackRequestOptions(maxHeight, true));

    [Fact]
    public void Picks_direct_play_remux_or_transcode()
    {
        // The container is the name list ffmpeg reports for the MP4 family, and it counts as MP4
        // here.
        var direct = Plan("mov,mp4,m4a,3gp,3g2,mj2", "h264", "SDR", Audio("aac"), Browser);
        Assert.Equal(PlaybackMethod.DirectPlay, direct.Method);

        // Same streams in Matroska: only the container is wrong, so it is repackaged.
        var remux = Plan("matroska,webm", "h264", "SDR", Audio("aac"), Browser);
        Assert.Equal(PlaybackMethod.Remux, remux.Method);
        Assert.False(remux.EncodeVideo);
        Assert.Contains("container:matroska,webm", remux.Reasons);

        // HEVC is not in the client's video list, so the video must be re-encoded, and the reasons
        // name the codec.
        var transcode = Plan("matroska,webm", "hevc", "SDR", Audio("aac"), Browser);
        Assert.Equal(PlaybackMethod.Transcode, transcode.Method);
        Assert.Contains("video_codec:hevc", transcode.Reasons);

        // A height limit below the source forces a transcode to that height.
        var smaller = Plan("mov,mp4", "h264", "SDR", Audio("aac"), Browser, maxHeight: 720);
        Assert.Equal((PlaybackMethod.Transcode, 720), (smaller.Method, smaller.TargetHeight));
    }

    [Fact]
    public void Tone_maps_hdr_only_for_clients_without_it()
    {
        // The client decodes HEVC but does not set Hdr, so HDR10 is tone-mapped to SDR.
        var sdrClient = Plan("matroska,webm", "hevc", "HDR10", Audio("aac"), Browser with { VideoCodecs = ["h264", "hevc"] });
        Assert.True(sdrClient.ToneMap);
        Assert.Contains("hdr_to_sdr", sdrClient.Reasons);

        // With Hdr on, only the Matroska container is wrong, so the streams are repackaged without
        // tone mapping.
        var hdrClient = Plan("matroska,webm", "hevc", "HDR10", Audio("aac"), Browser with { VideoCodecs = ["h264", "hevc"], Hdr = true });
        Assert.Equal(PlaybackMethod.Remux, hdrClient.Method);
        Assert.False(hdrClient.ToneMap);
    }

    [Fact]
    public void Converts_audio_the_client_or_mp4_cannot_take()
    {
        // TrueHD 5.1, which fragmented MP4 cannot carry, becomes E-AC-3 when the client lists it.
        var eac3 = Plan("matroska,webm", "h264", "SDR", Audio("truehd", 6), Browser with { AudioCodecs = ["aac", "eac3", "truehd"] });
        // The method stays Remux although the audio is encoded, because the video passes through
        // as it is.
        Assert.Equal((PlaybackMethod.Remux, true, "eac3"), (eac3.Method, eac3.EncodeAudio, eac3.AudioCodec));

        // Audio the client rejects becomes AAC.
        var unsupported = Plan("mov,mp4", "h264", "SDR", Audio("ac3", 6), Browser);
        Assert.Equal((true, "aac"), (unsupported.EncodeAudio, unsupported.AudioCodec));

        var noConversion = new TranscodingSettings { AllowAudioConversion = false };
        // With audio conversion off, audio the client cannot play fails with a code instead of
        // giving a plan.
        var e = Assert.Throws<PlaybackNotPossibleException>(() => Plan("mov,mp4", "h264", "SDR", Audio("ac3"), Browser, noConversion));
        Assert.Equal("audio_codec_unsupported", e.Code);

        // With transcoding off, HEVC video cannot be converted, and playback fails instead.
        var off = new TranscodingSettings { Mode = TranscodeMode.Off };
        Assert.Equal("video_codec_unsupported",
            Assert.Throws<PlaybackNotPossibleException>(() => Plan("mov,mp4", "hevc", "SDR", Audio("aac"), Browser, off)).Code);
    }

    [Fact]
    public void Levels_volume_on_the_client_when_it_can()
    {
        var always = new TranscodingSettings { Levelling = VolumeLevelling.Always };
        // The client levels the volume itself, so the file plays directly and the server leaves
        // the audio alone.
        var client = Plan("mov,mp4", "h264", "SDR", Audio("aac"), Browser with { LevelsVolume = true }, always);
        Assert.Equal((PlaybackMethod.DirectPlay, true, false), (client.Method, client.LevelOnClient, client.LevelAudio));

        // A client that cannot level gets levelling on the server, which means encoding the audio
        // and so a remux.
        var server = Plan("mov,mp4", "h264", "SDR", Audio("aac"), Browser, always);
        Assert.Equal((PlaybackMethod.Remux, true, true), (server.Method, server.EncodeAudio, server.LevelAudio));
        Assert.Contains("volume_levelling", server.Reasons);
    }
}
