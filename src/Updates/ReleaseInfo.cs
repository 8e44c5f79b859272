namespace Marquee.Server.Updates;

/// <summary>
/// What a remote knows about one release.
/// </summary>
public sealed record ReleaseInfo(
    string Version,
    string Tag,
    string Name,
    bool PreRelease,
    DateTime? PublishedAtUtc,
    string Notes,
    string Url,
    string InstallerAssetUrl,
    string ChecksumAssetUrl);
