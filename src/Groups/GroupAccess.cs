/*
 * Computes what a user's groups grant by loading those groups from the database and merging them
 * so that the loosest setting wins. Admins and users with no groups get no limits, except that
 * MaxStreamsAsync still applies the server-wide cap to users with no groups. A user tied to a
 * linked server skips groups entirely.
 */
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Groups;

/// <summary>The union a user's groups allow, before any content filter.</summary>
public sealed record GroupAccess(
    IReadOnlyList<Guid>? Libraries,
    int? MaxAge,
    int MaxProfiles,
    bool LiveTv)
{
    public const int ProfileLimit = 8;

    public static readonly GroupAccess Everything = new(null, null, ProfileLimit, true);

    public static GroupAccess Combine(IReadOnlyCollection<UserGroup> groups)
    {
        if (groups.Count == 0) return Everything;

        // Any group with AllLibraries lifts the restriction. Otherwise the libraries of all groups
        // are merged without duplicates, so {A,B} and {B,C} give [A,B,C].
        IReadOnlyList<Guid>? libraries = groups.Any(g => g.AllLibraries)
            ? null
            : groups.SelectMany(g => g.Libraries).Distinct().ToList();

        // A group without an age limit lifts it. Otherwise the highest limit wins, so 12 and 16
        // give 16.
        int? age = groups.Any(g => g.MaxAge is null) ? null : groups.Max(g => g.MaxAge);

        return new GroupAccess(
            libraries,
            age,
            Math.Clamp(groups.Max(g => g.MaxProfiles), 1, ProfileLimit),
            groups.Any(g => g.LiveTv));
    }

    public static async Task<GroupAccess> ForUserAsync(
        MarqueeDb db, User user, CancellationToken ct = default)
    {
        if (user.LinkedServerId is { } linkId)
        {
            var shared = await db.LinkedServers.AsNoTracking()
                .Where(l => l.Id == linkId).Select(l => l.SharedLibraryIds).FirstOrDefaultAsync(ct);
            // A missing linked-server row gives an empty list, which grants no library at all
            // rather than every library.
            return new GroupAccess(shared ?? [], null, ProfileLimit, false);
        }

        if (user.Role == UserRole.Admin || user.GroupIds.Count == 0) return Everything;

        var ids = user.GroupIds;
        return Combine(await db.Groups.AsNoTracking().Where(g => ids.Contains(g.Id)).ToListAsync(ct));
    }

    /// <summary>
    /// The user's own remote bitrate cap if set, otherwise the loosest cap among the user's groups;
    /// null for unlimited.
    /// </summary>
    public static async Task<int?> RemoteMaxMbpsAsync(
        MarqueeDb db, User user, CancellationToken ct = default)
    {
        // A personal cap of zero or less means unlimited and overrides any group cap.
        if (user.RemoteMaxMbps is { } own) return own <= 0 ? null : own;
        if (user.Role == UserRole.Admin || user.GroupIds.Count == 0) return null;

        var ids = user.GroupIds;
        var caps = await db.Groups.AsNoTracking()
            .Where(g => ids.Contains(g.Id)).Select(g => g.RemoteMaxMbps).ToListAsync(ct);
        // A group without a cap makes the result unlimited, and so does finding no matching
        // groups.
        return caps.Count == 0 || caps.Any(c => c is null) ? null : caps.Max();
    }

    /// <summary>
    /// The live-stream budget for a user. Each group's cap, or the server-wide limit where a group
    /// sets none; the loosest wins. <c>null</c> = unlimited.
    /// </summary>
    public static async Task<int?> MaxStreamsAsync(
        MarqueeDb db, User user, int serverWide, CancellationToken ct = default)
    {
        int? ServerWide() => serverWide > 0 ? serverWide : null;

        if (user.Role == UserRole.Admin) return null;
        if (user.GroupIds.Count == 0) return ServerWide();

        var ids = user.GroupIds;
        var caps = await db.Groups.AsNoTracking()
            .Where(g => ids.Contains(g.Id)).Select(g => g.MaxStreams).ToListAsync(ct);
        // A group without its own cap inherits the server-wide limit. For example, caps 2 and null
        // with a server-wide limit of 3 give 3, but with a limit of 0 they give null.
        List<int?> budgets = caps.Count == 0
            ? [ServerWide()]
            : caps.Select(c => c ?? ServerWide()).ToList();
        return budgets.Any(c => c is null) ? null : budgets.Max();
    }

    public static int? StricterAge(int? a, int? b) => a is not null && b is not null ? Math.Min(a.Value, b.Value) : a ?? b;
}
