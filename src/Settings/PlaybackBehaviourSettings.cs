namespace Marquee.Server.Settings;

/// <summary>
/// Server-wide playback behaviour. Per-user overrides (where they exist) belong in user preferences — this file is
/// the instance-wide default that new users inherit.
/// </summary>
public sealed class PlaybackBehaviourSettings : ISettingsSection
{
    /// <summary>
    /// The name this section is stored under. StillWatchingAfterEpisodes at 0 or below disables the
    /// prompt. TrickplayIntervalSeconds is the spacing between thumbnails, 10 seconds by default.
    /// </summary>
    public static string Key => "playbackBehaviour";

    /// <summary>
    /// After this many back-to-back episodes in a continue-watching session, the client asks whether you're still
    /// watching. Counted server-side, enforced client-side (the client owns autoplay). <= 0 disables the check.
    /// </summary>
    public int StillWatchingAfterEpisodes { get; set; } = 3;

    /// <summary>
    /// Server-wide default for the intro/credits detection opt-ins (Settings → Playback behaviour). The detection
    /// scans only run when this is on AND the library has the per-library opt-in on, and chapters always win.
    /// </summary>
    public bool DetectSegments { get; set; } = true;

    /// <summary>Build real thumbnail previews oneself (another server's trickplay is read directly instead).</summary>
    public bool Trickplay { get; set; } = true;

    /// <summary>Larger intervals cost jumps with no thumbnail.</summary>
    public int TrickplayIntervalSeconds { get; set; } = 10;
}
