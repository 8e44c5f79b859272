using Marquee.Server.Data;
using Marquee.Server.Media;

namespace Marquee.Server.Playback;

/// <summary>
/// FallbackSubtitleLanguage "none" disables the subtitle fallback.
/// </summary>
public sealed record TrackPreferences(
    string PreferredAudio,
    string FallbackAudio,
    string SubtitleLanguage,
    SubtitleMode SubtitleMode,
    string FallbackSubtitleLanguage = "none")
{
    public static TrackPreferences From(Profile u) =>
        new(u.PreferredAudioLanguage, u.FallbackAudioLanguage, u.PreferredSubtitleLanguage, u.SubtitleMode,
            u.FallbackSubtitleLanguage);
}

public static class TrackSelector
{
    /// <summary>Preference order: preferred language → fallback language → disc default → first track.</summary>
    public static AudioStream PickAudio(IReadOnlyList<AudioStream> audio, string? originalLanguage, TrackPreferences prefs)
    {
        if (audio.Count == 0)
        {
            // An empty list yields null despite the non-nullable return type; callers must handle
            // it.
            return null!;
        }

        foreach (var pref in new[] { prefs.PreferredAudio, prefs.FallbackAudio })
        {
            var lang = Resolve(pref, originalLanguage);
            // A preference that resolves to null, such as "original" with no known original
            // language, is skipped.
            if (lang == null)
            {
                continue;
            }
            // Commentary is never the answer to "give me the audio" — a 5.1 commentary beating
            // the stereo main track is a defect, so drop commentary unless nothing else exists.
            var candidates = audio
                .Where(a => LanguageCodes.Same(a.Language, lang))
                .Where(a => !(a.Title?.Contains("comment", StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
            if (candidates.Count > 0)
            {
                // Within a language, the default track wins, otherwise the first in list order.
                return candidates.FirstOrDefault(a => a.Default) ?? candidates[0];
            }
        }
        // This last resort ignores language and does not exclude commentary.
        return audio.FirstOrDefault(a => a.Default) ?? audio[0];
    }

    /// <summary>
    /// Picks a subtitle track for the user's subtitle mode. When the audio is already in the
    /// wanted language, foreign-audio mode offers only a forced track.
    /// </summary>
    public static SubtitleStream? PickSubtitle(
        IReadOnlyList<SubtitleStream> subs, AudioStream? audio, string? originalLanguage, TrackPreferences prefs)
    {
        if (subs.Count == 0 || prefs.SubtitleMode == SubtitleMode.Off)
        {
            return null;
        }
        var preferred = Resolve(prefs.SubtitleLanguage, originalLanguage);
        var fallback = prefs.FallbackSubtitleLanguage == "none" ? null : Resolve(prefs.FallbackSubtitleLanguage, originalLanguage);
        // The picked audio track's language, else the title's original language.
        var audioLang = LanguageCodes.Normalize(audio?.Language) ?? LanguageCodes.Normalize(originalLanguage);

        // A full (non-forced) track in the wanted language, text first — captions beat PGS because
        // they burn far cheaper — then non-hearing-impaired before hearing-impaired, then the disc default.
        SubtitleStream? Full(string? lang) => lang == null ? null : subs
            .Where(s => !s.Forced && LanguageCodes.Same(s.Language, lang))
            .OrderByDescending(s => s.IsText).ThenBy(s => s.HearingImpaired).ThenByDescending(s => s.Default)
            .FirstOrDefault();

        SubtitleStream? Forced(string? lang) => lang == null ? null : subs
            .Where(s => s.Forced && LanguageCodes.Same(s.Language, lang))
            .OrderByDescending(s => s.IsText).FirstOrDefault();

        switch (prefs.SubtitleMode)
        {
            case SubtitleMode.Always:
                // Captions in the wanted language, else in the fallback language. Forced-only is a
                // last resort.
                return Full(preferred) ?? Full(fallback) ?? Forced(preferred);
            case SubtitleMode.ForeignAudioOnly:
                // Audio already in the wanted language needs no full captions, so the result is a
                // forced track or nothing.
                if (audioLang != null && LanguageCodes.Same(audioLang, preferred))
                {
                    return Forced(preferred);
                }
                return Full(preferred) ?? Full(fallback) ?? Forced(preferred);
            case SubtitleMode.ForcedOnly:
                // Forced tracks carry only the on-screen foreign dialogue — the point is to
                // translate signs and brief foreign speech, so the audio track's language is the
                // whole signal. Nothing else is wanted here: not captions, not a default track.
                return Forced(audioLang) ?? Forced(preferred);
            default:
                return null;
        }
    }

    /// <summary>
    /// "original", in any case, maps to the title's original language.
    /// </summary>
    private static string? Resolve(string pref, string? originalLanguage)
    {
        if (pref.Equals("original", StringComparison.OrdinalIgnoreCase))
        {
            return LanguageCodes.Normalize(originalLanguage);
        }
        return LanguageCodes.Normalize(pref);
    }
}
