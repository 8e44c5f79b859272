/*
 * Describes what one client can play or handle itself: codecs, containers, HDR, audio channels,
 * track switching, volume levelling, picture subtitles and a transcode height ceiling.
 */
namespace Marquee.Server.Playback;

public sealed record ClientCapabilities(
    IReadOnlyList<string> VideoCodecs,
    IReadOnlyList<string> AudioCodecs,
    IReadOnlyList<string> Containers,
    bool Hdr = false,
    int? MaxAudioChannels = null,
    bool SelectsAudioTrack = false,
    bool LevelsVolume = false,
    bool PictureSubtitles = false,
    int? TranscodeMaxHeight = null);
