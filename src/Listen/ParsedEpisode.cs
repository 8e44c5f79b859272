namespace Marquee.Server.Listen;

/// <summary>One item of an RSS feed, parsed down to what a podcast episode is made of.</summary>
public sealed record ParsedEpisode(string Guid, string Title, string Description, DateTime? PublishedUtc,
    string AudioUrl, string AudioType, long? Length, double? DurationSeconds, string Image, int? Season, int? Episode,
    bool Explicit);
