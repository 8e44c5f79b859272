using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;

namespace Marquee.Server.Music;

/// <summary>How an audio file reaches the player: as it is, when every player plays it, or transcoded to MP3.</summary>
public static partial class MusicEndpoints
{
    /// <summary>Containers that players open natively, with their MIME types.</summary>
    private static readonly Dictionary<string, string> AudioMime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".mp3"] = "audio/mpeg", [".m4a"] = "audio/mp4", [".m4b"] = "audio/mp4", [".aac"] = "audio/aac",
        [".flac"] = "audio/flac", [".ogg"] = "audio/ogg", [".oga"] = "audio/ogg", [".opus"] = "audio/ogg",
        [".wav"] = "audio/wav", [".mp4"] = "audio/mp4", [".webm"] = "audio/webm",
    };

    /// <summary>Codecs that play natively inside those containers.</summary>
    private static readonly HashSet<string> DirectCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "aac", "flac", "opus", "vorbis", "pcm_s16le", "pcm_s24le", "pcm_u8",
    };

    /// <summary>Whether the file plays as it is: a native container, and a native codec where the probe named one.
    /// An .m4a holding ALAC, or any .wma or .ape, is transcoded.</summary>
    public static bool PlaysDirectly(MediaFile f)
    {
        if (!AudioMime.ContainsKey(Path.GetExtension(f.Path))) return false;
        var codec = FirstAudioCodec(f.AudioJson);
        return codec is null || DirectCodecs.Contains(codec);
    }

    /// <summary>The MIME type of an audio file by its extension; application/octet-stream when unknown.</summary>
    public static string MimeOf(string path) =>
        AudioMime.TryGetValue(Path.GetExtension(path), out var mime) ? mime : "application/octet-stream";

    /// <summary>The codec of the first audio stream in the probe's AudioJson, or null when there is none.</summary>
    private static string? FirstAudioCodec(string? audioJson)
    {
        if (string.IsNullOrEmpty(audioJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(audioJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            foreach (var stream in doc.RootElement.EnumerateArray())
                if (stream.ValueKind == JsonValueKind.Object
                    && stream.TryGetProperty("codec", out var c) && c.ValueKind == JsonValueKind.String)
                    return c.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Transcodes the file's first audio stream to MP3 from <paramref name="startSeconds"/> and writes it
    /// to the response as it is made. ffmpeg is stopped when the client goes away.</summary>
    public static async Task TranscodeAsync(FfmpegTools tools, string path, double startSeconds, HttpContext http,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo(tools.FfmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in new[]
                 {
                     "-hide_banner", "-loglevel", "error", "-nostdin",
                     "-ss", startSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                     "-i", path, "-map", "0:a:0", "-vn", "-c:a", "libmp3lame", "-b:a", "192k", "-f", "mp3", "pipe:1",
                 })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
        // The error stream is drained so a chatty ffmpeg never blocks on a full pipe.
        _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
        http.Response.ContentType = "audio/mpeg";
        http.Response.Headers.CacheControl = "no-store";
        try
        {
            await process.StandardOutput.BaseStream.CopyToAsync(http.Response.Body, ct);
            await process.WaitForExitAsync(ct);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
            // The player stopped or seeked; a new request starts a new transcode.
        }
        finally
        {
            if (!process.HasExited)
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
    }
}
