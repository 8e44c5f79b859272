namespace Marquee.Server.Listen;

/// <summary>One item of an RSS feed, parsed down to what a podcast episode is made of.</summary>
public sealed record ParsedEpisode(string Guid, string Title, string? Notes, DateTime? Published,
    string Enclosure, string? EnclosureType, long? EnclosureBytes, double? DurationSeconds, string? Artwork, int? Season, int? Number,
    bool Explicit);
