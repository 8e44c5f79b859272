using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Media;
using Marquee.Server.Stats;
using Microsoft.AspNetCore.Http;

namespace Marquee.Server.Playback;

/// <summary>
/// What the client's persistent stats panel polls. The session reading is
/// for whoever asks about their own session; the host reading is admin-only — pushing
/// load around is administration, watching your own stream is not.
/// </summary>
public static class StreamStatsEndpoints
{
    /// <summary>
    /// Returns stream null unless the session exists and belongs to the caller, and host null
    /// unless the caller is an Admin and samples exist; the response is 200 either way.
    /// </summary>
    public static IResult Get(Guid? session, ClaimsPrincipal principal, StreamSessionManager sessions, StatsCollector collector)
    {
        object? stream = null;
        // A session owned by another user is treated like an unknown id, so one viewer cannot read
        // another's stream.
        if (session is { } id && sessions.Get(id) is { } s && s.UserId == principal.UserId())
        {
            var plan = s.Request?.Plan;
            var progress = s.Progress.Current;
            // Null encoder means video is copied. When encoding without an explicit encoder,
            // Software is reported.
            var encoder = plan?.EncodeVideo == true ? s.Request!.Encoder ?? EncoderOptions.Software : null;
            stream = new
            {
                id = s.Id,
                method = s.Method,
                state = s.Error != null ? "failed" : s.Exited ? "done" : s.Suspended ? "throttled" : "running",
                error = s.Error,
                encoder = encoder?.Kind.ToString(),
                hwDecode = encoder?.IsHardware == true && encoder.HardwareDecoding && VideoEncoders.CanHardwareDecode(s.Request!.VideoCodec),
                videoCodec = encoder == null ? "copy" : VideoEncoders.H264(encoder.Kind),
                height = plan?.TargetHeight,
                videoBitrate = plan?.EncodeVideo == true ? (long?)StreamSessionManager.VideoBitrate(s.Request!.SourceBitrate, plan) : null,
                audioCodec = plan?.EncodeAudio == true ? plan.AudioCodec : "copy",
                audioChannels = plan?.EncodeAudio == true ? s.Request!.AudioChannels : (int?)null,
                audioBitrate = plan?.EncodeAudio == true ? (int?)StreamSessionManager.AudioBitrate(s.Request!.AudioChannels) : null,
                levelling = plan?.EncodeAudio == true ? s.Request!.Levelling?.Label : null,
                burnSubtitles = plan?.BurnSubtitle ?? false,
                toneMap = plan?.ToneMap ?? false,
                // Real encode speed from ffmpeg — the one number that says whether a remux
                // will keep up, rather than guessable from the outside.
                fps = progress.Fps,
                // 1.0 = realtime; below 1.0 the client buffer drains.
                speed = progress.Speed,
                frame = progress.Frame,
                droppedFrames = progress.DroppedFrames,
                // Where the encoded stream is in the file.
                position = s.StartSeconds + progress.OutTimeSeconds,
            };
        }

        // Authorize is per-action, every player role can stream — and the host stats must
        // not become readable by anyone who can open the player. Null for everyone else.
        object? host = null;
        if (principal.IsInRole("Admin"))
        {
            var points = collector.Live();
            if (points is { Count: > 0 })
            {
                // Only the newest sample is reported. A null or empty series leaves host null.
                var last = points[^1];
                host = new
                {
                    cpu = last.Cpu,
                    ram = last.Ram,
                    gpu = last.Gpu,
                    encoder = last.Encoder,
                    transcodes = last.Transcodes,
                    viewers = last.Viewers,
                    netOut = last.NetOut,
                };
            }
        }

        // The server's UTC time of this reading.
        return Results.Ok(new { stream, host, at = DateTime.UtcNow });
    }
}
