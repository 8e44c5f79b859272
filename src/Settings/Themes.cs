/*
 * Holds the selectable theme ids and checks whether an id is one of them.
 */
namespace Marquee.Server.Settings;

/// <summary>
/// The selectable theme ids.
/// </summary>
public static class Themes
{
    public const string Default = "noflix";

    public static readonly string[] All =
    [
        "noflix", "crimson", "midnight", "emerald", "neon",
        "daylight", "rose", "ocean", "sage", "lavender",
    ];

    /// <summary>
    /// Null is unknown; matching is exact and case-sensitive.
    /// </summary>
    public static bool IsKnown(string id) => id is not null && All.Contains(id);
}
