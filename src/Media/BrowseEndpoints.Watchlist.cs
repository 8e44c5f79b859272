using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>The library queries the user-facing browse API needs but the admin API doesn't.</summary>
public static partial class BrowseEndpoints
{
	/// <summary>A watchlist, newest addition first, capped at <paramref name="take"/>.</summary>
	public static async Task<List<Card>> WatchlistCardsAsync(this MarqueeDb db, Guid listId, Guid viewerProfileId, Access access, int take, CancellationToken ct)
	{
		// Hidden items are dropped by the join before Take, so they never use up the page; sorting
		// first makes the cap keep the newest additions.
		var items = await db.WatchlistItems.AsNoTracking()
				.Where(w => w.ListId == listId)
				.Join(db.Items.AllowedFor(db, access), w => w.ItemId, i => i.Id, (w, i) => new { w.AddedAtUtc, Item = i })
				.OrderByDescending(x => x.AddedAtUtc)
				.Select(x => x.Item)
				.Take(take)
				.ToListAsync(ct);
		return await db.ToCardsAsync(viewerProfileId, items, ct);
	}
}
