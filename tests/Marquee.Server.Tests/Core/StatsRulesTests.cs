/*
 * Covers three stats helpers. StatsCollector.Average folds live samples into one row per minute.
 * TrafficMiddleware counts request and response bytes into a TrafficCounter, which Take drains.
 * SystemMetrics.ParseCpuLine reads busy and total ticks from a cpu line.
 */
using System.Text;
using Marquee.Server.Stats;
using Microsoft.AspNetCore.Http;

namespace Marquee.Server.Tests.Core;

public sealed class StatsRulesTests
{
    /// <summary>
    /// Builds a sample whose sixth value is half the GPU reading, or null along with it.
    /// </summary>
    private static LivePoint Point(double cpu, double? gpu, int viewers) =>
        new(DateTime.UtcNow, cpu, 50, 100, gpu, gpu is null ? null : gpu / 2, 1, 1, 0, viewers, 0);

    [Fact]
    public void Minute_average_skips_samples_without_a_gpu_reading_and_keeps_the_peak_viewers()
    {
        var at = new DateTime(2026, 12, 14, 10, 37, 0, DateTimeKind.Utc);
        // CPU averages all three samples: (10+20+30)/3 = 20. GPU and encoder skip the sample
        // without a reading: (40+60)/2 = 50 and (20+30)/2 = 25. Viewers keeps the highest, 3.
        var row = StatsCollector.Average([Point(10, 40, 1), Point(20, null, 3), Point(30, 60, 2)], 1, at);
        Assert.Equal(20, row.CpuPercent);
        Assert.Equal(50, row.GpuPercent);
        Assert.Equal(25, row.EncoderPercent);
        Assert.Equal(3, row.Viewers);
        Assert.Equal((1, at), (row.Bucket, row.AtUtc));

        // With no GPU reading in the bucket the average is null, not zero.
        Assert.Null(StatsCollector.Average([Point(10, null, 0)], 1, at).GpuPercent);
    }

    [Fact]
    public async Task Traffic_counts_both_directions_keeps_media_apart_and_take_resets()
    {
        var counter = new TrafficCounter();
        // Each run reads a 7-byte request body and writes a response of the given size with the
        // given content type.
        async Task RunAsync(string contentType, int bodyBytes)
        {
            var http = new DefaultHttpContext();
            http.Request.Body = new MemoryStream(new byte[7]);
            http.Response.Body = new MemoryStream();
            await new TrafficMiddleware(async ctx =>
            {
                await ctx.Request.Body.CopyToAsync(Stream.Null);
                ctx.Response.ContentType = contentType;
                await ctx.Response.Body.WriteAsync(new byte[bodyBytes]);
            }, counter).InvokeAsync(http);
        }

        await RunAsync("application/json", 100);
        await RunAsync("video/mp2t", 1000);
        await RunAsync("application/vnd.apple.mpegurl", 10);
        // 1110 = 100+1000+10 response bytes; 21 = three 7-byte request bodies; 1010 = the video
        // segment plus the playlist, with JSON left out of the media figure.
        Assert.Equal((1110L, 21L, 1010L), counter.Take());
        // Take resets the counters, so a second call right after returns zeros.
        Assert.Equal((0L, 0L, 0L), counter.Take());
    }

    [Fact]
    public void Cpu_line_splits_idle_from_busy()
    {
        // The first four numbers sum to 1000 with 800 idle; the fifth, 50, is also treated as not
        // busy, leaving 100+0+50 = 150 busy.
        var (busy, total) = SystemMetrics.ParseCpuLine("cpu  100 0 50 800 50 0 0 0 0 0")!.Value;
        Assert.Equal((150UL, 1000UL), (busy, total));
        // A line that is not a cpu line yields null.
        Assert.Null(SystemMetrics.ParseCpuLine("intr 1 2 3 4 5"));
    }
}
