/*
 * Tests watch parties over REST and over the party WebSocket. The first test creates, reads,
 * updates, invites to and ends a party, always addressed by the code returned at creation. The
 * second opens two sockets for the same admin profile and checks that state, chat, reactions,
 * settings changes and the end reach the other socket. CookieAsync logs in without cookie handling
 * to take the auth cookie from Set-Cookie for the socket client. SendAsync writes one JSON text
 * message, and NextAsync reads whole messages within 5 s, skipping any of other types.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests.Jobs.Playback;

[Collection("app")]
public sealed class WatchPartyJobTests(AppFactory app) : IClassFixture<AppFactory>
{
    [Fact]
    public async Task Party_is_created_read_updated_invited_to_and_ended()
    {
        var admin = await app.AdminAsync();
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        Guid guest;
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
            var user = await db.Users.FirstAsync(u => u.Username == "admin");
            // An extra profile under the admin account serves as the invitee.
            guest = db.Profiles.Add(new Profile { UserId = user.Id, Name = "Guest" }).Entity.Id;
            await db.SaveChangesAsync();
        }

        // A party for an unknown item answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/parties", new { itemId = Guid.NewGuid(), position = 0, hostOnly = false })).StatusCode);
        var party = await (await admin.PostAsJsonAsync("/api/parties", new { itemId = item, position = 1.5, hostOnly = false, playing = true }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var code = party.GetProperty("code").GetString()!;
        Assert.Equal(item, party.GetProperty("itemId").GetGuid());
        // canSee reports that the caller can see the item.
        Assert.True(party.GetProperty("canSee").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/parties/{code}", new { hostOnly = true })).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>($"/api/parties/{code}")).GetProperty("hostOnly").GetBoolean());

        var invitees = await admin.GetFromJsonAsync<JsonElement>($"/api/parties/{code}/invitees");
        Assert.Contains(invitees.EnumerateArray(), i => i.GetProperty("id").GetGuid() == guest);
        // The guest is listed twice and an unknown id is added, yet "sent" is 1: the duplicate
        // counts once and the unknown id is skipped.
        var sent = await (await admin.PostAsJsonAsync($"/api/parties/{code}/invite", new { profileIds = new[] { guest, guest, Guid.NewGuid() } }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, sent.GetProperty("sent").GetInt32());
        using (var scope = app.Services.CreateScope())
        {
            // The invite is exactly one notification for the guest, of kind "party_invite", with
            // the code in its data.
            var note = await scope.ServiceProvider.GetRequiredService<MarqueeDb>().Notifications.SingleAsync(n => n.ProfileId == guest);
            Assert.Equal("party_invite", note.Kind);
            Assert.Contains(code, note.DataJson);
        }

        // Ending a party makes reads of it answer 404, and ending it again still answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/parties/{code}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/parties/{code}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/parties/{code}")).StatusCode);
    }

    [Fact]
    public async Task Party_websocket_says_hello_and_relays_state_chat_reactions_and_the_end()
    {
        var admin = await app.AdminAsync();
        var (item, _) = await PlaybackMedia.AddMovieAsync(app);
        var code = (await (await admin.PostAsJsonAsync("/api/parties", new { itemId = item, position = 0, hostOnly = false }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
        var cookie = await CookieAsync();
        // The socket client runs against the in-memory test server, authenticated by the cookie
        // header from a real login.
        var ws = app.Server.CreateWebSocketClient();
        ws.ConfigureRequest = r => r.Headers.Cookie = cookie;
        var uri = new Uri(app.Server.BaseAddress, $"api/parties/{code}/ws");

        using var a = await ws.ConnectAsync(uri, CancellationToken.None);
        // On connect, a socket first receives "hello" and then "members".
        Assert.Equal("hello", (await NextAsync(a)).GetProperty("type").GetString());
        Assert.Equal("members", (await NextAsync(a)).GetProperty("type").GetString());
        using var b = await ws.ConnectAsync(uri, CancellationToken.None);
        Assert.Equal("hello", (await NextAsync(b)).GetProperty("type").GetString());
        await NextAsync(a, "members"); // one profile on two sockets is listed once
        await NextAsync(b, "members");

        // State sent on one socket reaches the other, with its playing flag.
        await SendAsync(a, new { type = "state", playing = true, position = 2.0 });
        var state = await NextAsync(b, "state");
        Assert.True(state.GetProperty("playing").GetBoolean());
        // Chat text arrives with surrounding spaces trimmed.
        await SendAsync(b, new { type = "chat", text = "  hi all  " });
        Assert.Equal("hi all", (await NextAsync(a, "chat")).GetProperty("text").GetString());
        await SendAsync(a, new { type = "react", emoji = "🍿" });
        Assert.Equal("🍿", (await NextAsync(b, "react")).GetProperty("emoji").GetString());
        // A ping is answered on the same socket with a pong that carries the party state.
        await SendAsync(b, new { type = "ping" });
        Assert.True((await NextAsync(b, "pong")).TryGetProperty("state", out _));

        // A REST update of the party is pushed to sockets as a "settings" message.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/parties/{code}", new { hostOnly = true })).StatusCode);
        Assert.True((await NextAsync(b, "settings")).GetProperty("hostOnly").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/parties/{code}")).StatusCode);
        await NextAsync(a, "ended");
        await NextAsync(b, "ended");

        // A page on another origin is refused before the upgrade.
        var foreign = app.Server.CreateWebSocketClient();
        // The handshake fails for a foreign Origin even with a valid cookie; ThrowsAnyAsync leaves
        // the exception type open.
        foreign.ConfigureRequest = r => { r.Headers.Cookie = cookie; r.Headers.Origin = "http://evil.example"; };
        await Assert.ThrowsAnyAsync<Exception>(() => foreign.ConnectAsync(uri, CancellationToken.None));
    }

    /// <summary>The sign-in cookie for a socket, from a fresh login.</summary>
    private async Task<string> CookieAsync()
    {
        // With cookie handling off, the Set-Cookie headers remain readable on the response.
        var c = app.CreateClient(new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactoryClientOptions { HandleCookies = false });
        c.DefaultRequestHeaders.Add(Marquee.Server.Infrastructure.ApiRequestGuard.HeaderName, "1");
        var res = await c.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = AppFactory.Password });
        res.EnsureSuccessStatusCode();
        // Keeps only the name=value part of each cookie and joins them with "; ", the form a
        // Cookie header takes.
        return string.Join("; ", res.Headers.GetValues("Set-Cookie").Select(s => s.Split(';')[0]));
    }

    private static Task SendAsync(WebSocket s, object msg) =>
        s.SendAsync(JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message, or the next of <paramref name="type"/> (others skipped), within 5 s.</summary>
    private static async Task<JsonElement> NextAsync(WebSocket s, string? type = null)
    {
        // One 5 s timeout covers the whole wait, including any messages that are skipped.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // A message longer than the 16 KB buffer arrives over several reads and is joined in the
        // memory stream.
        var buffer = new byte[16384];
        while (true)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await s.ReceiveAsync(buffer, timeout.Token);
                ms.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            // A close frame fails the test instead of being parsed as JSON.
            Assert.NotEqual(WebSocketMessageType.Close, r.MessageType);
            var msg = JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray())).RootElement;
            // With a type given, messages of other types are dropped and reading continues; a
            // message without a "type" property makes GetProperty throw.
            if (type is null || msg.GetProperty("type").GetString() == type) return msg;
        }
    }
}
