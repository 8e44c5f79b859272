namespace Marquee.Server.Media;

public sealed record EncoderOptions(VideoEncoderKind Kind, EncoderPreset Preset = EncoderPreset.Balanced, bool HardwareDecoding = true, ToneMapAlgorithm ToneMap = ToneMapAlgorithm.Auto, bool GpuToneMap = false)
{
    /// <summary>Everything stays on the CPU: software decode, zscale + hable/mobius/reinhard.</summary>
    public static readonly EncoderOptions Software = new(VideoEncoderKind.Software);

    /// <summary>Software means software: nothing uses the GPU except an explicit GPU tone-map.</summary>
    public bool IsHardware => Kind != VideoEncoderKind.Software;
}

/// <summary>Pure argv/filter construction for ffmpeg, per <see cref="VideoEncoderKind"/>.</summary>
public static class VideoEncoders
{
    /// <summary>Real GPU encoders in preference order (NVENC -> Quick Sync -> AMF). Software is the fallback, not an entry.</summary>
    public static readonly VideoEncoderKind[] HardwareOrder =
    [
        VideoEncoderKind.Nvenc, VideoEncoderKind.Qsv, VideoEncoderKind.Amf
    ];

    /// <summary>
    /// Software and any unlisted kind map to libx264.
    /// </summary>
    public static string H264(VideoEncoderKind kind) => kind switch
    {
        VideoEncoderKind.Nvenc => "h264_nvenc",
        VideoEncoderKind.Qsv => "h264_qsv",
        VideoEncoderKind.Amf => "h264_amf",
        _ => "libx264"
    };

    /// <summary>null -> no fixed encoder (Auto: probe the hardware types in order).</summary>
    public static VideoEncoderKind? FromMode(TranscodeMode mode) => mode switch
    {
        TranscodeMode.Nvenc => VideoEncoderKind.Nvenc,
        TranscodeMode.Qsv => VideoEncoderKind.Qsv,
        TranscodeMode.Amf => VideoEncoderKind.Amf,
        TranscodeMode.Software => VideoEncoderKind.Software,
        _ => null
    };

    /// <summary>ffmpeg input-side hardware decoding. Empty when off, or on the CPU engine — its input decoding is always software.</summary>
    public static IEnumerable<string> DecodeArgs(EncoderOptions o, bool gpuFrames)
    {
        // A software Kind never gets -hwaccel, even with HardwareDecoding on, so CPU encodes
        // always decode on the CPU.
        if (!o.HardwareDecoding || !o.IsHardware) yield break;
        yield return "-hwaccel";
        if (o.Kind is VideoEncoderKind.Nvenc)
        {
            // NVDEC; with gpuFrames the decoder's output stays in device memory.
            yield return "cuda";
            // These frames stay in device memory, so a CPU filter could not read them. GpuFrames
            // returns false whenever CPU filters are needed.
            if (gpuFrames) { yield return "-hwaccel_output_format"; yield return "cuda"; }
        }
        else yield return OperatingSystem.IsWindows() ? "d3d11va" : "auto";
    }

    /// <summary>Codecs the hardware decoders handle. Unknown/absent codec -> trust hardware.</summary>
    private static readonly HashSet<string> HardwareCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "h264", "hevc", "h265", "mpeg1video", "mpeg2video", "mpeg4", "vc1", "wmv3", "vp8", "vp9"
    };

    /// <summary>
    /// Only a null codec is trusted. Any name not in the set, such as "av1", returns false.
    /// </summary>
    public static bool CanHardwareDecode(string? codec) => codec is null || HardwareCodecs.Contains(codec);

    /// <summary>Keep frames on the device: NVENC encodes cuda frames directly when no software filter is in the way.</summary>
    public static bool GpuFrames(EncoderOptions o, bool needsCpuFilters)
        => o.Kind is VideoEncoderKind.Nvenc && o.HardwareDecoding && !needsCpuFilters;

    /// <summary>The pixel format the tone-map chain produces and the encoder consumes: Quick Sync wants NV12, everything else takes planar 8-bit.</summary>
    public static string InputFormat(VideoEncoderKind kind) => kind is VideoEncoderKind.Qsv ? "nv12" : "yuv420p";

    /// <summary>Encoder selection + VBR rate control from a single bitrate target. bits -> "Nk" for ffmpeg's k suffix.</summary>
    public static List<string> EncodeArgs(EncoderOptions o, long bitrate, bool live)
    {
        // Bitrate is in bits per second and integer division truncates. 4_000_000 gives "4000k"
        // and 1_500 gives "1k", so anything under 1000 becomes "0k".
        var target = $"{bitrate / 1000}k";
        // The VBV buffer is twice the target: 4_000_000 gives "8000k".
        var buf = $"{bitrate * 2 / 1000}k";
        var preset = o.Preset;
        var args = new List<string> { "-c:v", H264(o.Kind) };

        switch (o.Kind)
        {
            case VideoEncoderKind.Nvenc:
                // VBR with a constant-quality target; -cq applies on every preset.
                args.AddRange(["-preset", Pick(preset, "p2", "p4", "p6"), "-tune", live ? "ll" : "hq",
                    "-rc", "vbr", "-cq", Pick(preset, "26", "23", "20")]);
                // Spatial AQ moves bits off flat areas onto detail.
                if (preset is EncoderPreset.Quality && !live) args.AddRange(["-spatial-aq", "1", "-rc-lookahead", "20"]);
                args.AddRange(["-b:v", target]);
                break;
            case VideoEncoderKind.Qsv:
                args.AddRange(["-preset", Pick(preset, "veryfast", "medium", "slower"), "-look_ahead", "0", "-b:v", target]);
                break;
            case VideoEncoderKind.Amf:
                args.AddRange(["-quality", Pick(preset, "speed", "balanced", "quality"), "-rc", "vbr_peak", "-b:v", target]);
                break;
            default:
                // CRF carries the quality (preset only trades CPU); zerolatency keeps a live pipe from buffering output.
                args.AddRange(["-preset", Pick(preset, "superfast", "veryfast", "fast"),
                    "-crf", Pick(preset, "24", "22", "20")]);
                if (live) args.AddRange(["-tune", "zerolatency"]);
                break;
        }
        // This is appended for every encoder, after its own options. Capping maxrate at the target
        // keeps peaks at the average, and the 2x buffer gives the only slack.
        args.AddRange(["-maxrate", target, "-bufsize", buf, "-profile:v", "high"]);
        return args;
    }

    /// <summary>Tone-map filter(s) for HDR: GPU libplacebo, or the CPU zscale+tonemap chain.
    /// Both chains end on the same bt709-tagged <see cref="InputFormat"/> output.</summary>
    public static List<string> ToneMapFilters(EncoderOptions o, int? width, int? height)
    {
        // GPU tone-mapping is chosen by GpuToneMap alone, not Kind, so a software encode can still
        // use libplacebo.
        if (o.GpuToneMap)
        {
            // libplacebo tonemaps natively — one GPU filter downsamples+tonemaps+converts to bt709.
            var placebo = o.ToneMap switch
            {
                ToneMapAlgorithm.Hable => "hable",
                ToneMapAlgorithm.Mobius => "mobius",
                ToneMapAlgorithm.Reinhard => "reinhard",
                _ => "bt.2390"
            };
            // Dimensions are emitted only when a width is given; the height is taken alongside it.
            var dims = width is null ? "" : $"w={width}:h={height}:";
            return ["libplacebo=" + dims +
                $"tonemapping={placebo}:colorspace=bt709:color_primaries=bt709:color_trc=bt709:range=tv:format={InputFormat(o.Kind)}"];
        }

        // CPU path.
        var tm = o.ToneMap switch { ToneMapAlgorithm.Mobius => "mobius", ToneMapAlgorithm.Reinhard => "reinhard", _ => "hable" };
        var filters = new List<string>();
        // Scaling runs first, on the source transfer, so the float tone-map stages process the
        // smaller frame.
        if (width is not null) filters.Add($"zscale=w={width}:h={height}");
        // The order matters. Linearize at 100-nit nominal peak, convert to float RGB, remap
        // primaries to bt709, then tone-map with desaturation off. Only after that are bt709
        // transfer, matrix and TV range re-applied, and the encoder's format comes last.
        filters.Add("zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=" + tm + ":desat=0,zscale=t=bt709:m=bt709:r=tv,format=" + InputFormat(o.Kind));
        return filters;
    }

    /// <summary>1 second 720p null-encode against the target encoder:
    /// confirms the encoder exists AND initializes (catches "binary present but no/broken GPU").</summary>
    public static List<string> TestArgs(VideoEncoderKind kind) =>
    [
        "-hide_banner", "-v", "error",
        "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=25", "-t", "1",
        "-vf", "format=" + InputFormat(kind), "-c:v", H264(kind), "-f", "null", "-"
    ];

    /// <summary>10-bit HDR source -> the libplacebo tone-map filter: catches a libplacebo that is present but fails,
    /// which a filter-less null-encode would not.</summary>
    public static List<string> PlaceboTestArgs() =>
    [
        "-hide_banner", "-v", "error",
        "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=5,format=yuv420p10le,setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=bt2020nc",
        "-t", "0.4",
        "-vf", "libplacebo=tonemapping=bt.2390:colorspace=bt709:color_primaries=bt709:color_trc=bt709:range=tv:format=yuv420p",
        "-f", "null", "-"
    ];

    /// <summary>
    /// Any preset other than Fast or Quality falls back to the balanced value.
    /// </summary>
    private static string Pick(EncoderPreset p, string fast, string balanced, string quality) => p switch
    {
        EncoderPreset.Fast => fast,
        EncoderPreset.Quality => quality,
        _ => balanced
    };
}
