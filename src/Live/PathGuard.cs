namespace Marquee.Server.Live;

/// <summary>
/// Paths built from names that come from outside (channel names, programme titles), kept inside
/// the folder they are meant for.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Joins the parts under root and returns the full path. A part that climbs out ("..") or is
    /// rooted itself would land outside root, and throws instead.
    /// </summary>
    public static string Resolve(string root, params string[] parts)
    {
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine([top, .. parts]));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!full.StartsWith(top + Path.DirectorySeparatorChar, comparison))
            throw new UnauthorizedAccessException($"'{string.Join('/', parts)}' leaves {top}.");
        return full;
    }
}
