using System.Globalization;

namespace Marquee.Server.Playback;

/// <summary>One reading of a running ffmpeg: frames done, encode speed (1.0 = realtime) and the output position.</summary>
public sealed record FfmpegProgressSnapshot(long? Frame, double? Fps, double? Speed, long? DroppedFrames, double OutTimeSeconds);

/// <summary>
/// Follows ffmpeg's <c>-progress</c> output (key=value lines, one block per update ending in progress=...)
/// and keeps the latest complete block as <see cref="Current"/>.
/// </summary>
public sealed class FfmpegProgress
{
    private readonly Dictionary<string, string> _block = new();
    private volatile FfmpegProgressSnapshot _current = new(null, null, null, null, 0);

    public FfmpegProgressSnapshot Current => _current;

    /// <summary>Takes one line of ffmpeg's progress output.</summary>
    public void Report(string line)
    {
        var eq = line.IndexOf('=');
        if (eq <= 0) return;
        var key = line[..eq].Trim();
        var value = line[(eq + 1)..].Trim();
        lock (_block)
        {
            if (key != "progress")
            {
                _block[key] = value;
                return;
            }
            // out_time_us is in microseconds; ffmpeg's out_time_ms is microseconds too, despite the name.
            var us = Long("out_time_us") ?? Long("out_time_ms");
            _current = new FfmpegProgressSnapshot(Long("frame"), Double("fps"),
                _block.TryGetValue("speed", out var sp) ? Parse(sp.TrimEnd('x')) : null,
                Long("drop_frames"), us is > 0 ? us.Value / 1_000_000d : _current.OutTimeSeconds);
            _block.Clear();
        }
    }

    private long? Long(string key) =>
        _block.TryGetValue(key, out var v) && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    private double? Double(string key) => _block.TryGetValue(key, out var v) ? Parse(v) : null;

    private static double? Parse(string v) =>
        double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}
