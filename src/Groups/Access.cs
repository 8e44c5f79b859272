namespace Marquee.Server.Groups;

/// <summary>
/// What one session may reach.
///
/// Libraries null means no restriction. Locked null means no library is locked.
/// </summary>
public sealed record Access(
    int? MaxAge,
    IReadOnlyList<Guid>? Libraries,
    IReadOnlyCollection<Guid>? Locked = null)
{
    /// <summary>
    /// No age limit, no library restriction and nothing locked.
    /// </summary>
    public static readonly Access Everything = new(null, null);

    /// <summary>
    /// A library must be both in the visible set and unlocked; SeesLibrary and IsLocked check each
    /// tier alone.
    /// </summary>
    public bool AllowsLibrary(Guid library) => SeesLibrary(library) && !IsLocked(library);

    /// <summary>Visible tier, regardless of locks.</summary>
    public bool SeesLibrary(Guid library) => Libraries is null || Libraries.Contains(library);

    /// <summary>The lock tier only.</summary>
    public bool IsLocked(Guid library) => Locked is not null && Locked.Contains(library);

    /// <summary>Collapses Locked to the full set of locked libraries.</summary>
    public Access WithAllLocked() =>
        LibraryLocks.Locked.Count == 0 ? this : this with { Locked = LibraryLocks.Locked };
}
