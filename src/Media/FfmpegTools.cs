using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Marquee.Server.Media;

// src/Marquee.Server/Media/FfmpegTools.cs - work out whether hardware
// encoding works at all on this machine, by running the exact
// commands Marquee would use.
//
//   ffmpeg -encoders        lists the compiled-in encoders. Necessary
//                           but not sufficient: an encoder in the
//                           list may still have no GPU or driver
//                           behind it.
//   ffmpeg -filters         shows whether the build has libplacebo,
//                           the GPU tone mapper.
//   a short test encode     the real test. A GPU that is absent, busy
//                           with another session, or short of a
//                           driver fails here, with a reason worth
//                           showing.
//
// Every hardware encoder gets the same treatment: probed once,
// cached, skipped when unusable, and marked failed the moment a
// render proves a probe wrong. The Nvenc members remain as thin
// wrappers over the generic ones.

/// <summary>Where the ffmpeg tools are, and whether a video
/// encoder/tone mapper works on this machine.</summary>
public sealed class FfmpegTools
{
    /// <summary>
    /// Resolve reads this without taking the lock, so volatile makes a newly configured folder
    /// visible to other threads.
    /// </summary>
    volatile string? _configuredFolder;

    /// <summary>Where ffmpeg and ffprobe live. Without a configured
    /// folder, the bundled ffmpeg folder is tried, then the PATH.</summary>
    public void Configure(string? folder)
    {
        var normalized = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim();
        // Null and whitespace both normalize to null, so repeating the same setting keeps the
        // cached tests.
        if (normalized == _configuredFolder) return;

        _configuredFolder = normalized;
        // A different folder can mean a different ffmpeg build, so every cached result is dropped.
        ResetChecks();
    }

    readonly Lock _lock = new();
    readonly Dictionary<VideoEncoderKind, Task<string?>> _checks = new();
    readonly Dictionary<VideoEncoderKind, (DateTime Until, string Reason)> _busy = new();
    Task<string?>? _placeboCheck;

    // A hardware encoder that fails its test stays on the cached
    // result for the rest of the run; ResetChecks (or a new folder)
    // tests again.
    //
    // The exception is being out of encoder sessions, which is the
    // machine's state and not its capability: that is reported for
    // BusyBackoff, after which the cached test answers again.
    public Task<string?> EncoderErrorAsync(VideoEncoderKind kind)
    {
        if (kind == VideoEncoderKind.Software) return Task.FromResult<string?>(null);

        lock (_lock)
        {
            // An expired busy entry is ignored rather than removed, and the cached test answers
            // again.
            if (_busy.TryGetValue(kind, out var busy) && DateTime.UtcNow < busy.Until)
                return Task.FromResult<string?>(busy.Reason);

            if (!_checks.TryGetValue(kind, out var check))
                _checks[kind] = check = TestEncoderAsync(kind, CancellationToken.None);
            return check;
        }
    }

    // The test is cached: it is a real encode, half a second or so,
    // and nothing worth spending the GPU on once per playback.
    public Task<string?> NvencErrorAsync() => EncoderErrorAsync(VideoEncoderKind.Nvenc);

    public Task<string?> GpuToneMapErrorAsync()
    {
        // MarkFailed never touches this result; only ResetChecks clears it.
        lock (_lock)
            return _placeboCheck ??= TestAsync(
                VideoEncoders.PlaceboTestArgs(), CancellationToken.None);
    }

    public async Task<(EncoderOptions? Encoder, string? Warning)> ResolveAsync(
        TranscodingSettings settings, bool hdr = false)
    {
        if (settings.Mode == TranscodeMode.Off) return (null, null);

        VideoEncoderKind? chosen = VideoEncoders.FromMode(settings.Mode);
        var kind = VideoEncoderKind.Software;
        string? warning = null;
        // When FromMode gives no encoder, no warning is set, but the hardware list is still tried.
        if (chosen is { } hardware && await EncoderErrorAsync(hardware) is null)
        {
            kind = hardware;
        }
        else
        {
            // The named encoder failed its test (or its driver is not
            // installed): say so in the warning; try the other
            // hardware encoders next (their listed order), software last.
            if (chosen is { })
                warning = chosen == VideoEncoderKind.Nvenc ? "nvenc_unavailable" : "encoder_unavailable";
            foreach (var candidate in VideoEncoders.HardwareOrder)
            {
                // The chosen encoder is skipped because it has already failed.
                if (candidate != chosen && await EncoderErrorAsync(candidate) is null)
                {
                    kind = candidate;
                    break;
                }
            }
        }

        // GPU tone mapping only for HDR, only with a hardware encoder,
        // and only when the libplacebo test passes.
        var toneMap = hdr && settings.GpuToneMapping && kind != VideoEncoderKind.Software
            && await GpuToneMapErrorAsync() is null;

        return (new EncoderOptions(
            kind, settings.Preset, settings.HardwareDecoding, settings.ToneMap, toneMap), warning);
    }

    // Called when ffmpeg refuses what the probe accepted. A session
    // limit is the machine's state, and gets the backoff; anything
    // else replaces the cached test with a fresh one that, if it
    // fails too, reports the render's reason alongside its own.
    public void MarkFailed(VideoEncoderKind kind, string reason)
    {
        if (kind == VideoEncoderKind.Software) return;

        lock (_lock)
        {
            if (IsSessionLimit(reason))
            {
                // Until the backoff expires, this entry overrides the cached test, which is left
                // as it was.
                _busy[kind] = (DateTime.UtcNow + BusyBackoff,
                    $"{kind} is busy (all encoder sessions are in use, for example by Plex): {reason}");
                return;
            }

            // A passing retest makes the encoder usable again; a failing one wraps both reasons,
            // for example "X (test: Y)".
            _checks[kind] = RetestAsync(kind, reason);
        }
    }

    async Task<string?> RetestAsync(VideoEncoderKind kind, string reason)
        => await TestEncoderAsync(kind, CancellationToken.None) is { } error
            ? reason + " (test: " + error + ")" : null;

    public void MarkNvencFailed(string reason) => MarkFailed(VideoEncoderKind.Nvenc, reason);

    // Errors that mean the encoder's sessions are used up, rather
    // than that the device cannot encode at all; "unsupported device"
    // is a capability problem.
    public static bool IsSessionLimit(string error) =>
        error.Contains("incompatible client key", StringComparison.OrdinalIgnoreCase)
        || error.Contains("out of memory", StringComparison.OrdinalIgnoreCase)
        || (error.Contains("OpenEncodeSessionEx failed", StringComparison.OrdinalIgnoreCase)
            && !error.Contains("unsupported device", StringComparison.OrdinalIgnoreCase));

    // How long an encoder stays out of play once ffmpeg says its
    // sessions are gone.
    public static readonly TimeSpan BusyBackoff = TimeSpan.FromMinutes(3);

    public void ResetChecks()
    {
        lock (_lock)
        {
            _checks.Clear();
            _busy.Clear();
            _placeboCheck = null;
        }
    }

    /// <summary>
    /// Clears every encoder test and the tone-map test, not only Nvenc.
    /// </summary>
    public void ResetNvencCheck() => ResetChecks();

    public string FfmpegPath => Resolve("ffmpeg");
    public string FfprobePath => Resolve("ffprobe");

    string Resolve(string tool)
    {
        string name = OperatingSystem.IsWindows() ? tool + ".exe" : tool;

        // Search order is the configured folder, then ffmpeg, then ffmpeg/bin under the app
        // folder. A null configured folder is skipped.
        foreach (var folder in new[]
        {
            _configuredFolder,
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", "bin"),
        })
        {
            if (folder is not null && File.Exists(Path.Combine(folder, name)))
                return Path.Combine(folder, name);
        }

        // A bare name is left for the operating system to find on the PATH.
        return name;
    }

    public sealed record RunResult(int ExitCode, string StdOut, string StdErr);

    public static async Task<RunResult> RunAsync(
        string file, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so values with spaces need no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + file);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        // Both pipes are drained before waiting, because a child that fills an unread pipe blocks
        // and never exits.
        var stdout = p.StandardOutput.ReadToEndAsync(cts.Token);
        var stderr = p.StandardError.ReadToEndAsync(cts.Token);

        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process exited meanwhile. That is ignored, and the
            // cancellation still reaches the caller.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        return new RunResult(p.ExitCode, await stdout, await stderr);
    }

    /// <summary>What the ffmpeg build offers, for the settings page:
    /// its version, which hardware encoders it lists, and whether the
    /// libplacebo tone mapper is present at all.</summary>
    public async Task<(string? Version, IReadOnlyList<VideoEncoderKind> HardwareEncoders, bool HasPlaceboTonemap,
        string? Error)> DescribeAsync(CancellationToken ct)
    {
        try
        {
            var version = await RunAsync(FfmpegPath, new[] { "-hide_banner", "-version" }, TimeSpan.FromSeconds(10), ct);
            var encoders = await RunAsync(FfmpegPath, new[] { "-hide_banner", "-encoders" }, TimeSpan.FromSeconds(10), ct);
            var filters = await RunAsync(FfmpegPath, new[] { "-hide_banner", "-filters" }, TimeSpan.FromSeconds(10), ct);

            var first = version.StdOut.Split('\n').FirstOrDefault()?.Trim();
            var hardware = VideoEncoders.HardwareOrder
                .Where(k => encoders.StdOut.Contains(VideoEncoders.H264(k))).ToList();

            // The surrounding spaces match libplacebo as a whole filter name, not as part of a
            // longer one.
            return (first, hardware, filters.StdOut.Contains(" libplacebo "), null);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return (null, Array.Empty<VideoEncoderKind>(), false, ex.Message);
        }
    }

    // A short real encode with the given encoder; null when it works,
    // otherwise ffmpeg's first error line.
    public Task<string?> TestEncoderAsync(VideoEncoderKind kind, CancellationToken ct) =>
        TestAsync(VideoEncoders.TestArgs(kind), ct);

    public Task<string?> TestNvencAsync(CancellationToken ct) =>
        TestEncoderAsync(VideoEncoderKind.Nvenc, ct);

    async Task<string?> TestAsync(List<string> args, CancellationToken ct)
    {
        try
        {
            var result = await RunAsync(FfmpegPath, args, TimeSpan.FromSeconds(30), ct);
            // Only the exit code decides success; output on stderr alone does not mean failure.
            return result.ExitCode == 0 ? null : FirstError(result.StdErr);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or OperationCanceledException)
        {
            return ex.Message;
        }
    }

    public static string FirstError(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => Regex.Replace(l, @"^\[[^\]]+\]\s*", ""))
            .FirstOrDefault(l => l.Length > 0) ?? "unknown error";

    // The last non-empty line of ffmpeg's output.
    public static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "unknown error";
}
