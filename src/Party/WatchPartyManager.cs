/*
 * Keeps the registry of live parties, keyed by join code, and drives each member's socket.
 * RunAsync joins the member, sends the hello, and broadcasts the member list. It then reads whole
 * text messages and passes each to HandleAsync until the socket closes, the token is cancelled or
 * the party ends. On the way out the member leaves and the remaining members get a fresh list.
 * HandleAsync drops malformed, unknown or unpermitted input without reply, except for rate-limited
 * chat. Create and Get first sweep out parties that have been empty for longer than EmptyFor. All
 * times are Unix milliseconds from the injected TimeProvider.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Marquee.Server.Party;

public sealed class WatchPartyManager(TimeProvider clock, ILogger<WatchPartyManager> logger)
{
    public const int MaxParties = 50, MaxMembers = 20, MaxChat = 100;
    public static readonly TimeSpan EmptyFor = TimeSpan.FromMinutes(30);
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The whole set of reactions; nothing else gets through.
    public static readonly string[] Reactions = ["😂", "😮", "😍", "😱", "👏", "🔥", "😢", "🍿"];

    /// <summary>
    /// Codes match case-insensitively, so a code typed in lowercase still finds its party.
    /// </summary>
    readonly ConcurrentDictionary<string, WatchParty> _parties = new(StringComparer.OrdinalIgnoreCase);

    public long Now => clock.GetUtcNow().ToUnixTimeMilliseconds();

    public WatchParty Create(Guid hostProfileId, string hostName, Guid itemId, double position, bool hostOnly)
    {
        // Sweeping first lets long-empty rooms free their slots before the MaxParties limit is
        // checked.
        Cleanup();
        if (_parties.Count >= MaxParties)
            throw new InvalidOperationException("too_many_parties");

        string code;
        WatchParty party;
        // A six-character code: enough room, short enough to say aloud across a room.
        do
        {
            // The alphabet has 32 characters, so there are 32^6, about 1.07 billion, possible
            // codes. If TryAdd hits an existing code, the loop draws a new one.
            code = new string(Enumerable.Range(0, 6)
                .Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)]).ToArray());
            party = new WatchParty(code, hostProfileId, hostName, itemId, Math.Max(0, position), hostOnly, Now);
        } while (!_parties.TryAdd(code, party));

        logger.LogInformation("{Host} started watch party {Code}", hostName, code);
        return party;
    }

    public WatchParty? Get(string code)
    {
        Cleanup();
        return _parties.TryGetValue(code.Trim(), out var party) ? party : null;
    }

    public void End(WatchParty party)
    {
        // Setting Ended makes each member's receive loop stop at its next check, and it also skips
        // the leave broadcast.
        _parties.TryRemove(party.Code, out _);
        party.Ended = true;
    }

    /// <summary>Remove parties that have been empty for a while.</summary>
    public void Cleanup()
    {
        var now = Now;
        // The matching parties are collected into a list before any are removed. A party goes only
        // when it has no members and nothing has touched LastSeenMs for over 30 minutes.
        foreach (var party in _parties.Values
            .Where(p => p.MemberCount == 0 && now - p.LastSeenMs > EmptyFor.TotalMilliseconds)
            .ToList())
            _parties.TryRemove(party.Code, out _);
    }

    /// <summary>Visible only to administrators.</summary>
    public IReadOnlyCollection<WatchParty> All => _parties.Values.ToList();

    /// <summary>Run one member's socket to completion.</summary>
    public async Task RunAsync(WatchParty party, WebSocket socket, Guid profileId, string name, int avatar, CancellationToken ct)
    {
        var member = new PartyMember(Guid.NewGuid(), profileId, name, avatar, socket);
        // A full room gets a policy-violation close with reason party_full, and the member is
        // never added.
        if (!party.TryJoin(member, Now))
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "party_full", ct);
            return;
        }

        try
        {
            await member.SendAsync(party.Hello(member, Now), ct);
            await BroadcastMembersAsync(party, ct);

            // The 8 KB buffer is reused for every frame; ReceiveAsync joins fragments into one
            // message.
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested && !party.Ended)
            {
                var text = await ReceiveAsync(socket, buffer, ct);
                if (text is null) break;
                await HandleAsync(party, member, text, ct);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // Dropped connection; handled below.
        }
        finally
        {
            party.Leave(member, Now);
            // CancellationToken.None lets the others hear about the departure even when the
            // request token was what ended the loop.
            if (!party.Ended) await BroadcastMembersAsync(party, CancellationToken.None);
        }
    }

    internal async Task HandleAsync(WatchParty party, PartyMember member, string text, CancellationToken ct)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { return; }

        // Only a JSON object with a string "type" is dispatched; any other value, or an unknown
        // type, is ignored.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
            return;

        switch (typeEl.GetString())
        {
            case "state":
                // A member without control is ignored silently, with no error sent back.
                if (!party.MayControl(member.ProfileId)) return;
                // Only a literal true means playing, so a missing or non-boolean "playing" pauses.
                var playing = msg.TryGetProperty("playing", out var p) && p.ValueKind == JsonValueKind.True;
                // A missing position keeps the derived current one; for example, a bare pause
                // stops at wherever the clock has reached.
                var position = msg.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Number
                    ? pos.GetDouble() : party.PositionAt(Now);
                // An absent or unparsable itemId becomes null, which keeps the current item.
                Guid? item = msg.TryGetProperty("itemId", out var i) && i.ValueKind == JsonValueKind.String && Guid.TryParse(i.GetString(), out var g)
                    ? g : null;

                var outgoing = party.SetState(playing, position, item, member.Name, Now);
                // The sender is left out, so its own change is not echoed back to it.
                await BroadcastAsync(party, outgoing, except: member, ct);
                break;

            case "chat":
                var chatText = msg.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim() : "";
                if (chatText.Length == 0)
                    return;
                if (!member.AllowChat(Now))
                {
                    await member.SendAsync(new { type = "slow_down" }, ct);
                    return;
                }
                // Text is trimmed and then cut to 500 characters; blank text was already dropped.
                var chat = party.AddChat(member, chatText.Length > 500 ? chatText[..500] : chatText, Now);
                // The chat goes to everyone, sender included, so all members see the same id and
                // timestamp.
                await BroadcastAsync(party, chat, except: null, ct);
                break;

            case "react":
                var emoji = msg.TryGetProperty("emoji", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
                // Reactions share the chat rate limit but are dropped quietly, with no slow_down
                // reply.
                if (emoji == null || !Reactions.Contains(emoji) || !member.AllowChat(Now))
                    return;
                await BroadcastAsync(party, new { type = "react", profileId = member.ProfileId, name = member.Name, emoji }, except: null, ct);
                break;

            case "ping":
                // The pong carries server time and the current state.
                await member.SendAsync(new { type = "pong", t = Now, state = party.State(Now) }, ct);
                break;
        }
    }

    public Task BroadcastMembersAsync(WatchParty party, CancellationToken ct) =>
        BroadcastAsync(party, new { type = "members", hostProfileId = party.HostProfileId, members = party.MemberList() }, except: null, ct);

    public async Task BroadcastAsync(WatchParty party, object message, PartyMember? except, CancellationToken ct)
    {
        // The member list is a snapshot, so joins or leaves during the loop do not disturb it.
        foreach (var member in party.Members.Where(m => m != except))
        {
            // Send failures on one connection are swallowed so the rest still receive the message.
            try { await member.SendAsync(message, ct); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        }
    }

    static async Task<string?> ReceiveAsync(WebSocket socket, byte[] buffer, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close handshake is answered only when the peer started it.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return null;
            }
            ms.Write(buffer, 0, result.Count);
            // The 16 KB limit spans fragments. Two full 8,192-byte frames reach exactly 16,384 and
            // pass, but a third frame trips it.
            if (ms.Length > 16 * 1024)
            {
                await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, null, ct);
                return null;
            }
        } while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
