using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

/// <summary>
/// Links channels the playlist gave no tvg-id to the guide id of a channel of the same source
/// whose name reads the same (<see cref="XmltvParser.NormalizeName"/>) and whose guide has
/// programmes. The next guide load then finds them by id. A tvg-id from the playlist is never
/// replaced; the playlist sync clears the automatic ones, and they are derived again here.
/// </summary>
public sealed class EpgMatcher(MarqueeDb db)
{
    public async Task CorrelateAsync(CancellationToken ct)
    {
        var channels = await db.Channels.ToListAsync(ct);
        var guided = (await db.Programmes.Select(p => p.ChannelId).Distinct().ToListAsync(ct)).ToHashSet();

        // Per source, the guide id of each name that has a guide. The first channel in playlist
        // order wins when two channels of one name carry different ids.
        var ids = channels.Where(c => c.TvgId is not null && guided.Contains(c.Id))
            .OrderBy(c => c.Position)
            .GroupBy(c => (c.SourceId, XmltvParser.NormalizeName(c.Name)))
            .ToDictionary(g => g.Key, g => g.First().TvgId!);

        foreach (var c in channels.Where(c => c.TvgId is null))
            if (ids.TryGetValue((c.SourceId, XmltvParser.NormalizeName(c.Name)), out var id)) c.TvgId = id;
        await db.SaveChangesAsync(ct);
    }
}
