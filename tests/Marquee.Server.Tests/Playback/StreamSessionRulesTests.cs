/*
 * Tests the pure helpers of stream sessions: choosing bit rates, mapping requested names to files
 * in a session folder, building the loudnorm filter and reading ffmpeg progress. Transcode builds
 * a transcode plan that differs only in target height and an optional bit rate cap.
 */
using Marquee.Server.Media;
using Marquee.Server.Playback;

namespace Marquee.Server.Tests.Playback;

/// <summary>Bit rates, session file names and levelling filters of stream sessions.</summary>
public sealed class StreamSessionRulesTests
{
    static PlaybackPlan Transcode(int? height, long? cap = null) =>
        new(PlaybackMethod.Transcode, true, true, false, false, height, [], [], VideoBitrateCap: cap);

    [Fact]
    public void Video_bitrate_follows_height_and_never_exceeds_source_or_cap()
    {
        // Worked rates: 1080 gives 8 Mb/s, 720 gives 4 and 480 gives 2; a leaner source keeps its
        // own rate, and a cap lowers the rate further.
        Assert.Equal(8_000_000, StreamSessionManager.VideoBitrate(null, 1080));
        Assert.Equal(4_000_000, StreamSessionManager.VideoBitrate(null, 720));
        // A lean source is not inflated.
        Assert.Equal(3_000_000, StreamSessionManager.VideoBitrate(3_000_000, 1080));
        Assert.Equal(2_000_000, StreamSessionManager.VideoBitrate(20_000_000, Transcode(480)));
        Assert.Equal(1_500_000, StreamSessionManager.VideoBitrate(20_000_000, Transcode(1080, 1_500_000)));
        // No height target: the source's own rate, or the 1080p rate when that is unknown.
        Assert.Equal(5_000_000, StreamSessionManager.VideoBitrate(5_000_000, Transcode(null)));
        Assert.Equal(8_000_000, StreamSessionManager.VideoBitrate(null, Transcode(null)));

        // Six channels get 384 kb/s, not three times the 160 kb/s of stereo, so the rate does not
        // grow in line with channels.
        Assert.Equal(160_000, StreamSessionManager.AudioBitrate(2));
        Assert.Equal(384_000, StreamSessionManager.AudioBitrate(6));
    }

    [Fact]
    public void Serves_only_plain_file_names_of_the_session_folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "session");
        // A trailing separator on the folder does not change the result.
        Assert.Equal(Path.Combine(dir, "index.m3u8"), StreamSessionManager.ChildPath(dir, "index.m3u8"));
        Assert.Equal(Path.Combine(dir, "seg00003.m4s"), StreamSessionManager.ChildPath(dir + Path.DirectorySeparatorChar, "seg00003.m4s"));
        // Empty names, dot names, either kind of separator and absolute paths all give null, so
        // only a bare name inside the folder resolves.
        foreach (var bad in new[] { "", "..", ".", "../index.m3u8", "a/b.m4s", "a\\b.m4s", "/etc/passwd" })
            Assert.Null(StreamSessionManager.ChildPath(dir, bad));

        // Only seg followed by digits gives a number; the init segment, the playlist and a name
        // with a dash give null.
        Assert.Equal(12, StreamSessionManager.SegmentNumber("seg00012.m4s"));
        Assert.Null(StreamSessionManager.SegmentNumber("init.mp4"));
        Assert.Null(StreamSessionManager.SegmentNumber("index.m3u8"));
        Assert.Null(StreamSessionManager.SegmentNumber("seg-1.m4s"));
    }

    [Fact]
    public void Levelling_uses_the_measurement_except_live()
    {
        var s = new TranscodingSettings { TargetLoudness = -16 };
        // The stored measurement uses short keys.
        const string measured = """{"i":-23.5,"tp":-2.1,"lra":7.4,"thresh":-34}""";

        // For a file, the filter targets the configured -16 and passes the stored measurement with
        // linear mode.
        var file = AudioLevelling.Filter(s, measured, live: false)!;
        Assert.StartsWith("loudnorm=I=-16:", file.Filter);
        Assert.Contains("measured_I=-23.5", file.Filter);
        Assert.Contains("linear=true", file.Filter);

        // Live streams and unreadable measurements get the filter without measured values.
        Assert.DoesNotContain("measured_", AudioLevelling.Filter(s, measured, live: true)!.Filter);
        Assert.DoesNotContain("measured_", AudioLevelling.Filter(s, "not json", live: false)!.Filter);
    }

    [Fact]
    public void Progress_reads_complete_ffmpeg_blocks()
    {
        var p = new FfmpegProgress();
        // ffmpeg's progress output arrives as key=value lines, and a progress line closes each
        // block.
        foreach (var line in "frame=250\nfps=48.5\ndrop_frames=2\nout_time_us=10000000\nspeed=1.93x".Split('\n')) p.Report(line);
        // Nothing counts until ffmpeg closes the block.
        Assert.Equal(0, p.Current.OutTimeSeconds);
        p.Report("progress=continue");
        // An out_time_us of 10,000,000 microseconds reads as 10 seconds, and drop_frames becomes
        // DroppedFrames.
        Assert.Equal((250L, 48.5, 1.93, 2L, 10d), (p.Current.Frame, p.Current.Fps, p.Current.Speed, p.Current.DroppedFrames, p.Current.OutTimeSeconds));
    }
}
