namespace Marquee.Server.Media;

/// <summary>An ffmpeg audio filter that levels loudness, and the words the stats panel shows for it.</summary>
public sealed record LevellingFilter(string Filter, string Label);
