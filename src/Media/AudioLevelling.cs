using System.Globalization;
using System.Text.Json;

namespace Marquee.Server.Media;

/// <summary>
/// Builds the loudnorm filter that brings audio to <see cref="TranscodingSettings.TargetLoudness"/>. With a
/// measurement from <see cref="LoudnessAnalyzer"/> the file gets a linear (whole-file) correction; without one,
/// and always for live streams, loudnorm levels as it goes.
/// </summary>
public static class AudioLevelling
{
    /// <summary>True peak ceiling and loudness range handed to loudnorm.</summary>
    private const string Ceiling = "TP=-1.5:LRA=11";

    public static LevellingFilter? Filter(TranscodingSettings s, string? measured, bool live)
    {
        var target = s.TargetLoudness.ToString(CultureInfo.InvariantCulture);
        if (!live && Parse(measured) is { } m)
            return new LevellingFilter(
                $"loudnorm=I={target}:{Ceiling}:measured_I={F(m.I)}:measured_TP={F(m.Tp)}:measured_LRA={F(m.Lra)}:measured_thresh={F(m.Thresh)}:linear=true",
                $"Levelled to {target} LUFS (measured)");
        return new LevellingFilter($"loudnorm=I={target}:{Ceiling}", $"Levelled to {target} LUFS");
    }

    /// <summary>The loudnorm measurement as <see cref="LoudnessAnalyzer"/> stores it in MediaFile.Loudness.</summary>
    public sealed record Measurement(double I, double Tp, double Lra, double Thresh);

    internal static Measurement? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var m = JsonSerializer.Deserialize<Measurement>(json, LoudnessAnalyzer.Json);
            // loudnorm reports -inf for silence, which cannot be corrected.
            return m is null || !double.IsFinite(m.I) || !double.IsFinite(m.Thresh) ? null : m;
        }
        catch (JsonException) { return null; }
    }

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
