/*
 * Carries one connection's messages for a party member. SendAsync serializes a message with the
 * manager's shared JSON options and writes it as one text frame. A one-slot semaphore makes
 * concurrent broadcasts wait for each other on the same socket, so their frames never interleave.
 * With no socket, the JSON text is appended to Sent instead. AllowChat keeps a ten-second sliding
 * window of timestamps to limit how often the member may speak.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Marquee.Server.Party;

public sealed class PartyMember(Guid connectionId, Guid profileId, string name, int avatar, WebSocket? socket)
{
    /// <summary>
    /// Gate for the socket: only one send may be in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly Queue<long> _recent = new();   // chat timestamps, for the rate limit

    public Guid ConnectionId { get; } = connectionId;
    public Guid ProfileId { get; } = profileId;
    public string Name { get; } = name;
    public int Avatar { get; } = avatar;
    public long JoinedMs { get; set; }

    /// <summary>Everything sent to a member without a socket.</summary>
    public List<string> Sent { get; } = [];

    public async Task SendAsync(object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, WatchPartyManager.Json);

        if (socket is null)
        {
            // No socket: record instead.
            lock (Sent) Sent.Add(Encoding.UTF8.GetString(bytes));
            return;
        }

        await _send.WaitAsync(ct);
        try
        {
            // The state is checked inside the gate, so a message to a closing socket is dropped
            // without an error.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _send.Release();
        }
    }

    /// <summary>True if this member may speak again: spam is dropped, not shown.</summary>
    public bool AllowChat(long now)
    {
        lock (_recent)
        {
            // This is a sliding window: a ninth message within 10,000 ms of the oldest kept one is
            // refused, while older stamps expire here first.
            while (_recent.Count > 0 && now - _recent.Peek() > 10_000)
                _recent.Dequeue();
            if (_recent.Count >= 8)
                return false;
            _recent.Enqueue(now);
            return true;
        }
    }
}
