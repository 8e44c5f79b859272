using System.Linq.Expressions;
using Marquee.Server.Data;
using Marquee.Server.Groups;

namespace Marquee.Server.Media;

/// <summary>
/// Parental restriction, as it applies to the things a group is allowed to watch.
///
/// An item without a show is judged by its own rating, an episode by its show's; once a limit applies, anything
/// without a known rating is hidden. It can only ever narrow what's visible.
/// </summary>
public static class AgeFilter
{
	/// <summary>Includes only the items <paramref name="access"/> allows, child-safe filtering included.</summary>
	public static IQueryable<MediaItem> AllowedFor(this IQueryable<MediaItem> q, MarqueeDb db, Access access)
	{
		// A null list places no limit on libraries. A non-null empty list hides everything.
		if (access.Libraries is { } libraries) { var allowed = libraries.ToList(); q = q.Where(i => allowed.Contains(i.LibraryId)); }
		// Locked libraries stay hidden even when they are also listed as allowed.
		if (access.Locked is { Count: > 0 } closed) { var locked = closed.ToList(); q = q.Where(i => !locked.Contains(i.LibraryId)); }
		return q.AllowedFor(db, access.MaxAge);
	}

	public static IQueryable<MediaItem> AllowedFor(this IQueryable<MediaItem> q, MarqueeDb db, int? maxAge)
	{
		// With no cap, even unrated items pass.
		if (maxAge is not { } max) { return q; }
		// An episode whose show row is missing or unrated is hidden.
		return q.Where(i => i.ShowId == null
			? i.MinAge != null && i.MinAge <= max
			: db.Items.Any(s => s.Id == i.ShowId && s.MinAge != null && s.MinAge <= max));
	}

	public static bool Allows(Access access, MediaItem item, MediaItem? show) => access.AllowsLibrary(item.LibraryId) && Allows(access.MaxAge, item, show);

	public static bool Allows(int? maxAge, MediaItem item, MediaItem? show)
	{
		if (maxAge is not { } max) { return true; }
		var limit = item.ShowId is null ? item.MinAge : show?.MinAge;
		// Mirrors the query, so a show that wasn't passed in hides its episode.
		return limit is not null && limit <= max;
	}
}
