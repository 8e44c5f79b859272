using System.Text.Json;
using Marquee.Server.Party;

namespace Marquee.Server.Tests.Playback;

/// <summary>The watch party's shared clock, host hand-over, control rule, chat budget and broadcasts.</summary>
public sealed class WatchPartyTests
{
    [Fact]
    public async Task Party_state_hosts_and_messages()
    {
        var host = new PartyMember(Guid.NewGuid(), Guid.NewGuid(), "Ann", 1, null);
        var guest = new PartyMember(Guid.NewGuid(), Guid.NewGuid(), "Bob", 2, null);
        var party = new WatchParty("ABC123", host.ProfileId, "Ann", Guid.NewGuid(), 0, hostOnly: true, now: 0);
        Assert.True(party.TryJoin(host, 0));
        Assert.True(party.TryJoin(guest, 10));

        Assert.True(party.MayControl(host.ProfileId));
        Assert.False(party.MayControl(guest.ProfileId));

        party.SetState(true, 120, null, "Ann", 10_000);
        Assert.Equal(122.5, party.PositionAt(12_500));

        // The state goes to everyone but its sender.
        var manager = new WatchPartyManager(TimeProvider.System, Microsoft.Extensions.Logging.Abstractions.NullLogger<WatchPartyManager>.Instance);
        await manager.BroadcastAsync(party, party.SetState(false, -5, null, "Ann", 13_000), except: host, default);
        Assert.Empty(host.Sent);
        var state = JsonDocument.Parse(Assert.Single(guest.Sent)).RootElement;
        Assert.Equal(("state", false, 0d), (state.GetProperty("type").GetString(), state.GetProperty("playing").GetBoolean(), state.GetProperty("position").GetDouble()));

        // The host leaving hands the party to the earliest remaining member.
        party.Leave(host, 14_000);
        Assert.Equal((guest.ProfileId, "Bob"), (party.HostProfileId, party.HostName));

        // Eight messages in ten seconds, then quiet until the oldest ages out.
        for (var i = 0; i < 8; i++) Assert.True(guest.AllowChat(20_000 + i));
        Assert.False(guest.AllowChat(25_000));
        Assert.True(guest.AllowChat(30_001));
    }
}
