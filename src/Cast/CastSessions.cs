/*
 * Stores cast grants in two concurrent maps, one keyed by id and one by token; lookups hide
 * expired grants, and adding a grant purges expired ones.
 */
using System.Collections.Concurrent;
namespace Marquee.Server.Cast;

public sealed class CastSessions
{
    private readonly ConcurrentDictionary<Guid, CastGrant> _byId = new();
    private readonly ConcurrentDictionary<string, CastGrant> _byToken = new(StringComparer.Ordinal);

    public void Add(CastGrant g)
    {
        Cleanup();
        _byId[g.Id] = g;
        _byToken[g.Token] = g;
    }

    public CastGrant? ById(Guid id) =>
        _byId.TryGetValue(id, out var g) && g.ExpiresUtc > DateTime.UtcNow ? g : null;

    public CastGrant? ByToken(string token) =>
        _byToken.TryGetValue(token, out var g) && g.ExpiresUtc > DateTime.UtcNow ? g : null;

    public void Remove(CastGrant g)
    {
        _byId.TryRemove(g.Id, out _);
        _byToken.TryRemove(g.Token, out _);
    }

    private void Cleanup()
    {
        // The expired grants are copied to a list before removal, so both maps are changed only
        // after the scan ends.
        foreach (var g in _byId.Values.Where(g => g.ExpiresUtc <= DateTime.UtcNow).ToList())
            Remove(g);
    }
}
