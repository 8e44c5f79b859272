/*
 * Feeds fixed values and a captured stderr sample to static parsers and compares the results.
 */
using Marquee.Server.Cast;
using Marquee.Server.Media;

namespace Marquee.Server.Tests.Playback;

/// <summary>UPnP time values for renderers, and reading loudnorm's measurement from ffmpeg's output.</summary>
public sealed class DlnaRulesTests
{
    [Fact]
    public void Renderer_times_round_trip_and_unknowns_are_null()
    {
        // 3725.4 seconds is 1 hour, 2 minutes and 5 seconds with the fraction dropped, and a
        // negative time clamps to zero.
        Assert.Equal("1:02:05", DlnaRenderers.Clock(3725.4));
        Assert.Equal("0:00:00", DlnaRenderers.Clock(-3));
        Assert.Equal(5400.5, DlnaRenderers.Seconds("1:30:00.500"));
        Assert.Equal(65, DlnaRenderers.Seconds("0:01:05"));
        // Text a renderer sends instead of a time gives null, and so does null.
        Assert.Null(DlnaRenderers.Seconds("NOT_IMPLEMENTED"));
        Assert.Null(DlnaRenderers.Seconds(null));
    }

    [Fact]
    public void Loudnorm_measurement_is_read_from_the_last_block_and_silence_is_refused()
    {
        const string stderr = "size=N/A time=00:00:20.00\n[Parsed_loudnorm_0 @ 0x1] \n{\n\t\"input_i\" : \"-21.75\",\n\t\"input_tp\" : \"-21.07\",\n" +
                              "\t\"input_lra\" : \"0.00\",\n\t\"input_thresh\" : \"-31.75\",\n\t\"output_i\" : \"-18.04\"\n}\n";
        // Only the four input values are taken, and output_i is ignored.
        Assert.Equal(new AudioLevelling.Measurement(-21.75, -21.07, 0, -31.75), LoudnessAnalyzer.ParseLoudnorm(stderr));
        // An input loudness of -inf, as for silence, makes the whole measurement null.
        Assert.Null(LoudnessAnalyzer.ParseLoudnorm(stderr.Replace("-21.75", "-inf")));
        Assert.Null(LoudnessAnalyzer.ParseLoudnorm("Error opening input"));
    }
}
