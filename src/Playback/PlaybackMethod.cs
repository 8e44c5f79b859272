namespace Marquee.Server.Playback;

/// <summary>How a stream reaches the client, lightest to heaviest.</summary>
public enum PlaybackMethod { DirectPlay, Remux, Transcode }
