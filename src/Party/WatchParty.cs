/*
 * Holds one room's shared state: its members, a capped chat log, and a playback clock. The clock
 * is stored as a position plus the time it was recorded, so the current position is worked out
 * when it is asked for rather than advanced on a timer. Every read and write of that state takes
 * the single lock. Members hands out a copy, so callers can loop over it without holding the lock.
 * Methods that change or report state return anonymous objects ready for the manager to serialize
 * and send.
 */
using System.Text.Json;

namespace Marquee.Server.Party;

public sealed class WatchParty
{
    readonly object _lock = new();
    readonly List<PartyMember> _members = [];
    readonly List<object> _chat = [];
    bool _playing;
    double _position;       // as of _at
    long  _at;              // unix ms

    public WatchParty(string code, Guid hostProfileId, string hostName, Guid itemId, double position, bool hostOnly, long now)
    {
        Code = code;
        HostProfileId = hostProfileId;
        HostName = hostName;
        ItemId = itemId;
        _position = position;
        _at = now;
        HostOnly = hostOnly;
        LastSeenMs = now;
    }

    public string Code { get; }
    public Guid HostProfileId { get; private set; }
    public string HostName { get; private set; }
    public Guid ItemId { get; private set; }
    public bool HostOnly { get; set; }
    public bool Ended { get; set; }
    public long LastSeenMs { get; private set; }

    public int MemberCount { get { lock (_lock) return _members.Count; } }
    public List<PartyMember> Members { get { lock (_lock) return _members.ToList(); } }

    /// <summary>May this member control playback, given the party's mode?</summary>
    public bool MayControl(Guid profileId) =>
        !HostOnly || profileId == HostProfileId;

    /// <summary>Where playback is right now. Everyone derives it from these.</summary>
    public double PositionAt(long now)
    {
        // While playing, position advances with wall time: for example, _position 30, _at 1000 and
        // now 3500 give 32.5 seconds.
        lock (_lock) return _playing ? _position + (now - _at) / 1000.0 : _position;
    }

    public bool TryJoin(PartyMember m, long now)
    {
        lock (_lock)
        {
            // A full room refuses the join and leaves the member list unchanged.
            if (_members.Count >= WatchPartyManager.MaxMembers) return false;
            m.JoinedMs = now;
            _members.Add(m);
            LastSeenMs = now;
            return true;
        }
    }

    public void Leave(PartyMember m, long now)
    {
        lock (_lock)
        {
            _members.Remove(m);
            LastSeenMs = now;
            // A host who leaves hands the party on to the member who joined first.
            if (m.ProfileId == HostProfileId && _members.All(x => x.ProfileId != HostProfileId) && _members.Count > 0)
            {
                // Handoff happens only when no other connection of the host's profile remains. A
                // host open in two windows who closes one stays host; otherwise the earliest
                // JoinedMs wins.
                var next = _members.OrderBy(x => x.JoinedMs).First();
                HostProfileId = next.ProfileId;
                HostName = next.Name;
            }
            // Empty room: stop the clock, or it runs away into the hours it spends waiting to be cleaned up.
            if (_members.Count == 0 && _playing)
            {
                // Folding the elapsed time in before pausing keeps the position where playback
                // stood when the last member left.
                _position += (now - _at) / 1000.0;
                _at = now;
                _playing = false;
            }
        }
    }

    public object SetState(bool playing, double position, Guid? itemId, string by, long now)
    {
        lock (_lock)
        {
            // A null itemId keeps the current item, so a plain play or pause does not change what
            // is being watched.
            if (itemId is { } i && i != ItemId) ItemId = i;
            _playing = playing;
            // Negative positions are clamped to zero.
            _position = Math.Max(0, position);
            _at = now;
            LastSeenMs = now;
            // The message includes t, so a receiver can extrapolate the position from the time it
            // was set.
            return new { type = "state", itemId = ItemId, playing = _playing, position = _position, t = now, by };
        }
    }

    public object State(long now)
    {
        lock (_lock)
            return new { itemId = ItemId, playing = _playing, position = _playing ? _position + (now - _at) / 1000.0 : _position, t = now };
    }

    public object AddChat(PartyMember m, string text, long now)
    {
        // The message is built outside the lock; the same object is both stored in the log and
        // returned for broadcast.
        var msg = new { type = "chat", id = Guid.NewGuid(), profileId = m.ProfileId, name = m.Name, avatar = m.Avatar, text, t = now };
        lock (_lock)
        {
            _chat.Add(msg);
            // The log drops its oldest entry, so at most MaxChat (100) messages are kept.
            if (_chat.Count > WatchPartyManager.MaxChat) _chat.RemoveAt(0);
            LastSeenMs = now;
        }
        return msg;
    }

    public List<object> MemberList()
    {
        lock (_lock)
            return _members.GroupBy(m => m.ProfileId)        // a profile open in two windows is still one member
                .Select(g => (object)new { profileId = g.Key, name = g.First().Name, avatar = g.First().Avatar, isHost = g.Key == HostProfileId })
                .ToList();
    }

    /// <summary>What someone gets when they arrive: the room, the state, and the recent chat.</summary>
    public object Hello(PartyMember you, long now)
    {
        // The chat log is copied under the lock, so later additions do not affect a hello already
        // built.
        lock (_lock)
            return new
            {
                type = "hello",
                code = Code,
                you = you.ProfileId,
                hostProfileId = HostProfileId,
                hostOnly = HostOnly,
                state = new { itemId = ItemId, playing = _playing, position = _playing ? _position + (now - _at) / 1000.0 : _position, t = now },
                chat = _chat.ToList(),
            };
    }
}
