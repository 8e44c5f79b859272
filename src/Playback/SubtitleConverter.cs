using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;

namespace Marquee.Server.Playback;

/// <summary>
/// Extract-once-and-cache rather than convert every time: the result is identical per
/// (file, track). Cache is keyed by file id + track key, and a cached file is reused
/// only while it is newer than its source.
/// </summary>
public sealed partial class SubtitleConverter(AppPaths paths, FfmpegTools tools)
{
    /// <summary>
    /// One gate per target path, shared by every instance because the field is static.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    /// <returns>The path of the cached WebVTT file for the track.</returns>
    public async Task<string?> GetVttAsync(Guid fileId, string? inputPath, SubtitleStream sub, CancellationToken ct)
    {
        var dir = Path.Combine(paths.Cache, "vtt");
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, $"{fileId:N}_{sub.Key}.vtt");
        var source = sub.ExternalPath ?? inputPath;
        // Fast path without locking. The cache counts as current only if it was written no earlier
        // than the source's last write.
        if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= SafeModified(source))
        {
            return target;
        }

        var gate = Locks.GetOrAdd(target, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(ct);
        try
        {
            // Checked again under the lock: a caller that waited here usually finds the file
            // another caller just produced, so ffmpeg runs once per target.
            if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= SafeModified(source))
            {
                return target;
            }
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y" };
            if (sub.ExternalPath != null)
            {
                // Sidecars that are not valid UTF-8 are read as Windows-1252.
                if (!IsUtf8(sub.ExternalPath))
                {
                    args.AddRange(["-sub_charenc", "CP1252"]);
                }
                // A sidecar is its own input, so its first subtitle stream is the track.
                args.AddRange(["-i", sub.ExternalPath, "-map", "0:s:0"]);
            }
            else
            {
                // An embedded track is picked by its absolute stream index in the container.
                args.AddRange(["-i", inputPath!, "-map", $"0:{sub.Index}"]);
            }
            // Write to a temp name and rename on success so a failed ffmpeg never leaves a
            // truncated file that reads as a valid subtitle track.
            var temp = target + ".tmp";
            args.AddRange(["-c:s", "webvtt", "-f", "webvtt", temp]);
            var result = await FfmpegTools.RunAsync(tools.FfmpegPath, args, TimeSpan.FromMinutes(10), ct);
            if (result.ExitCode != 0)
            {
                File.Delete(temp);
                // The exception carries the last line of ffmpeg's stderr.
                throw new InvalidDataException(FfmpegTools.LastLine(result.StdErr));
            }
            File.Move(temp, target, overwrite: true);
            return target;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// An IOException yields DateTime.MinValue, so any existing cache file then counts as current.
    /// </summary>
    private static DateTime SafeModified(string? path)
    {
        try { return File.GetLastWriteTimeUtc(path!); } catch (IOException) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Strict UTF-8 decode of the whole sidecar; a decoding failure means ffmpeg is told
    /// to expect CP1252 instead.
    /// </summary>
    private static bool IsUtf8(string path)
    {
        // Reads the whole sidecar into memory.
        var bytes = File.ReadAllBytes(path);
        try { new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Rebase WebVTT cue timings when the server has already trimmed the stream —
    /// clients that hold a bare &lt;track src="...vtt"&gt; cannot accept an offset of their own.
    /// </summary>
    public static string Shift(string vtt, double offsetSeconds)
    {
        // A zero or negative offset returns the text untouched; cues are never moved later.
        if (offsetSeconds <= 0)
        {
            return vtt;
        }

        // Line endings are normalised first so cue blocks split on a bare blank line.
        var blocks = vtt.Replace("\r\n", "\n").Split("\n\n");
        var sb = new StringBuilder();
        foreach (var cue in blocks)
        {
            var match = CueTiming().Match(cue);
            if (!match.Success)
            {
                // Blocks without a timing line survive only as the header or STYLE; all others are
                // dropped.
                if (cue.StartsWith("WEBVTT", StringComparison.Ordinal) || cue.StartsWith("STYLE", StringComparison.Ordinal))
                {
                    sb.Append(cue).Append("\n\n");
                }
                continue;
            }
            // Example: offset 90, cue 00:01:35.000 --> 00:01:40.000 becomes 00:00:05.000 -->
            // 00:00:10.000. A cue spanning the cut starts at zero.
            var start = Parse(match.Groups["s"].Value) - offsetSeconds;
            var end = Parse(match.Groups["e"].Value) - offsetSeconds;
            if (end <= 0)
            {
                continue; // cue ended before our start point
            }
            // Only the first timing match is replaced; the cue identifier, settings and text keep
            // their place.
            var shifted = cue[..match.Index] + Format(Math.Max(0, start)) + " --> " + Format(end) + cue[(match.Index + match.Length)..];
            sb.Append(shifted).Append("\n\n");
        }
        return sb.ToString();
    }

    private static double Parse(string t)
    {
        var parts = t.Split(':');
        var sec = double.Parse(parts[^1], System.Globalization.CultureInfo.InvariantCulture);
        var min = int.Parse(parts[^2], System.Globalization.CultureInfo.InvariantCulture);
        // Accepts mm:ss.fff or h:mm:ss.fff, e.g. "01:02.500" gives 62.5.
        var hr = parts.Length == 3 ? int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
        return (hr * 3600) + (min * 60) + sec;
    }

    private static string Format(double s)
    {
        var ts = TimeSpan.FromSeconds(s);
        // Hours come from TotalHours, so times past 24 hours do not wrap.
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
    }

    [GeneratedRegex(@"(?<s>(?:\d+:)?\d{2}:\d{2}\.\d{3})\s+-->\s+(?<e>(?:\d+:)?\d{2}:\d{2}\.\d{3})")]
    private static partial Regex CueTiming();
}
