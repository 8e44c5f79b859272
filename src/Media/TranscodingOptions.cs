/*
 * Enumerations naming the settings for HDR handling, tone mapping, volume levelling, transcode
 * mode, encoder preset and video encoder.
 */
namespace Marquee.Server.Media;

public enum HdrHandling { Auto, Always }

public enum ToneMapAlgorithm { Auto, Mobius, Reinhard, Hable }

public enum VolumeLevelling { Off, WhenConverting, Always }

public enum TranscodeMode { Auto, Off, Software, Nvenc, Qsv, Amf }

public enum EncoderPreset { Fast, Balanced, Quality }

public enum VideoEncoderKind { Software, Nvenc, Qsv, Amf }
