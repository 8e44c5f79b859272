namespace Marquee.Server.Music;

/// <summary>One song as the album page, the artist page, search and the mix see it. Disc and Number are the
/// song's disc and track number; Direct says whether the file plays as it is, without transcoding.</summary>
public sealed record TrackDto(Guid Id, string Title, string? Artist, Guid? AlbumId, string? Album, Guid? ArtistId,
    string? AlbumArtist, int? Disc, int? Number, double? Duration, string? Poster, int? Year, bool Direct);
