using Marquee.Server.Media;

using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>
/// Server-wide transcoding defaults, used when nothing has been saved. Hdr is overridable per user.
/// MaxTranscodes (3) counts whole ffmpeg processes across every session, with one slot kept for
/// streams already running. TargetLoudness is in LUFS (-18) and matters only when Levelling is on.
/// HardwareDecoding and GpuToneMapping both default on, and turning either off moves work back to
/// the CPU.
/// </summary>
public sealed class TranscodingSettings : ISettingsSection
{
    /// <summary>
    /// The name this section is stored under. Each section returns its own constant.
    /// </summary>
    public static string Key => "transcoding";

    /// <summary>Server default; a user can override it in their preferences.</summary>
    public HdrHandling Hdr { get; set; } = HdrHandling.Auto;

    /// <summary>
    /// The algorithm handed to <c>tonemap_opencl</c>. <see cref="ToneMapAlgorithm.Mobius"/> is the "Optimised" choice:
    /// it preserves highlight detail at a modest CPU cost. Linear crushes highlights.
    /// </summary>
    public ToneMapAlgorithm ToneMap { get; set; } = ToneMapAlgorithm.Mobius;

    /// <summary>
    /// A folder holding <c>ffmpeg</c> and <c>ffprobe</c>. Empty means the server's default lookup — the configured path,
    /// then FFmpeg.AutoGen's own directory, then bare <c>ffmpeg</c> — which is right for every install that ships the
    /// bundled build. Naming a folder is for the machine that has its own FFmpeg and wants the server to use that
    /// instead: its codec list decides what is usable, not the bundled one's.
    /// </summary>
    public string FfmpegFolder { get; set; } = "";

    /// <summary>
    /// Off by default: nicest to the viewer, a constant CPU cost on every audio transcode (the measurement loop decodes
    /// the stream twice). Always off for passthrough-only profiles.
    /// </summary>
    public VolumeLevelling Levelling { get; set; } = VolumeLevelling.Off;

    /// <summary>Target loudness for volume levelling, in LUFS.</summary>
    public int TargetLoudness { get; set; } = -18;

    /// <summary>
    /// Also off by default. Film colourists timed one cut for one cinema's brightness, so the same cut replayed on a
    /// television crushes its own shadows. Off is scene-level tonemap against the per-title static HDR10 values, which
    /// is ffmpeg's built-in behaviour and the safe default.
    /// </summary>
    public bool EvenOutScenes { get; set; }

    /// <summary>Encode or reject.</summary>
    public TranscodeMode Mode { get; set; } = TranscodeMode.Auto;

    /// <summary>
    /// How much quality is traded for encode speed, for every encoder. Slower presets produce smaller files at the same
    /// quality and need less hardware headroom.
    /// </summary>
    public EncoderPreset Preset { get; set; } = EncoderPreset.Balanced;

    /// <summary>
    /// Off keeps every stage on the CPU even when hardware decode would apply — for diagnosing a driver.
    /// </summary>
    public bool HardwareDecoding { get; set; } = true;

    /// <summary>Off keeps the encoder on the CPU while decode and tone-mapping stay on the GPU.</summary>
    public bool GpuToneMapping { get; set; } = true;

    /// <summary>
    /// How many transcodes may run at once, server-wide, across all devices and sessions. Each one is a full ffmpeg
    /// process; on shared hardware (a NAS, a Raspberry Pi) the right number is as low as 1. One spare slot is always
    /// reserved for a stream already in progress, so adjusting (a seek, a quality change at the next segment) never waits
    /// behind a new playback.
    /// </summary>
    public int MaxTranscodes { get; set; } = 3;

    /// <summary>
    /// Off when an individual audio track refuses the clients' codec: video-only HLS, audio taken from the original file.
    /// Most clients decode every codec even when their audio stack refuses it, which is why this is an explicit choice.
    /// </summary>
    public bool AllowAudioConversion { get; set; } = true;

    /// <summary>
    /// The blunt instrument used when the GPU cannot tone-map at all: picture down to 720p at capped bitrate, and audio
    /// to stereo. It reaches only the clients that want it.
    /// </summary>
    public bool AllowQualityReduction { get; set; } = true;
}
