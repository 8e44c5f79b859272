namespace Marquee.Server.Playback;

public sealed record PlaybackRequestOptions(int? MaxHeight, bool AudioIsDefaultTrack, long? MaxBitrate = null, long? SourceBitrate = null);

/// <summary>
/// AudioCodec defaults to aac; the trailing flags default false, VideoBitrateCap null.
/// </summary>
public sealed record PlaybackPlan(
    PlaybackMethod Method, bool EncodeVideo, bool EncodeAudio, bool BurnSubtitle, bool ToneMap,
    int? TargetHeight, IReadOnlyList<string> Reasons, IReadOnlyList<string> Warnings, bool LevelAudio = false, bool KeepAudioChannels = false,
    string AudioCodec = "aac", bool LevelOnClient = false, bool SubtitleOnClient = false, long? VideoBitrateCap = null);

public sealed class PlaybackNotPossibleException : Exception
{
    /// <summary>
    /// Code is also passed as the exception message, so it appears even without Detail.
    /// </summary>
    public PlaybackNotPossibleException(string code, string? detail = null) : base(code) { Code = code; Detail = detail; }
    public string Code { get; }
    public string? Detail { get; }
}
