using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Groups;

/// <summary>
/// Groups flagged as having every library keep that flag unless they lose this library.
/// </summary>
public static class LibraryGroups
{
    /// Makes the library visible to exactly the given groups. Groups in the list gain it. Groups left out lose it,
    /// and a group that had every library gets an explicit list of all the others.
    public static async Task ApplyAsync(MarqueeDb db, Guid library, IReadOnlyCollection<Guid> groupIds, CancellationToken ct)
    {
        var groups = await db.Groups.ToListAsync(ct);
        List<Guid>? all = null;
        foreach (var group in groups)
        {
            var included = groupIds.Contains(group.Id);
            // A group that already sees every library needs no explicit entry, and an existing
            // entry is not added twice.
            if (included && !group.AllLibraries && !group.Libraries.Contains(library))
            {
                group.Libraries = [.. group.Libraries, library];
            }
            else if (!included && group.AllLibraries)
            {
                // The other libraries are loaded once, in sort order, and the same list is reused
                // for every group that loses all-library access.
                all ??= await db.Libraries.Where(l => l.Id != library).OrderBy(l => l.SortOrder).Select(l => l.Id).ToListAsync(ct);
                group.AllLibraries = false;
                group.Libraries = [.. all];
            }
            else if (!included && group.Libraries.Contains(library))
            {
                group.Libraries = [.. group.Libraries.Where(l => l != library)];
            }
        }
    }

}
