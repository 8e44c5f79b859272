namespace Marquee.Server.Photos;

/// <summary>A photo's own metadata: when it was taken, where, on what, and how big it is.</summary>
public sealed record PhotoMetadata(DateTime? TakenAtUtc, double? Latitude, double? Longitude, string? Camera, int? Width, int? Height);
