using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Federation;

/// <summary>
/// Pairs this server with others and talks to them. Each link has a local service account
/// (<see cref="User.LinkedServerId"/>) whose device token is handed to the other server; the
/// token the other server hands us is kept protected on the link for our calls to it.
///
/// A pairing: the requester posts a handshake with its token and, when the other operator gave
/// one, an invite code. A valid code makes the link active at once and the answer carries the
/// answerer's token. Without a code the answerer keeps the request waiting for its operator
/// (only while it accepts requests); the requester then checks the status until it is approved
/// or refused, and is nudged when the approval happens.
/// </summary>
public sealed class FederationService(
    MarqueeDb db,
    SettingsService settings,
    LinkInvites invites,
    AppPaths paths,
    IHttpClientFactory httpFactory,
    ILogger<FederationService> logger)
{
    /// <summary>Wire status of a handshake: linked, waiting for the answerer's operator, or refused/unknown.</summary>
    public const string Active = "Active", Pending = "Pending", Rejected = "Rejected";

    /// <summary>How long a pairing or hello call may take before the other server counts as unreachable.</summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);

    private HttpClient Http => httpFactory.CreateClient("federation");

    // ---- identity ----

    public async Task<Guid> ServerIdAsync(CancellationToken ct)
    {
        var config = await settings.GetAsync<FederationSettings>(ct);
        // The section's default is a new Guid on every read, so it is saved once to stick.
        if (!await db.Settings.AnyAsync(s => s.Key == FederationSettings.Key, ct))
            await settings.SaveAsync(config, ct);
        return config.ServerId;
    }

    public async Task<string> OwnNameAsync(CancellationToken ct) =>
        (await settings.GetAsync<GeneralSettings>(ct)).ServerName;

    /// <summary>
    /// An absolute http(s) address without query, fragment or trailing '/'; a bare host[:port]
    /// is taken as http. Null for anything else.
    /// </summary>
    public static string? NormalizeUrl(string? url)
    {
        var text = url?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
            return null;
        return (uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath).TrimEnd('/');
    }

    /// <summary>One pasteable string carrying this server's address, an invite code and its name.</summary>
    public static string CreateKey(string ownUrl, string code, string name) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new LinkKey(ownUrl, code, name), SettingsService.Json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Reads a key made by <see cref="CreateKey"/>; null when the text is no such key.</summary>
    public static LinkKey? ParseKey(string? key)
    {
        var text = key?.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > 2048) return null;
        try
        {
            var padded = text.Replace('-', '+').Replace('_', '/');
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            var parsed = JsonSerializer.Deserialize<LinkKey>(Convert.FromBase64String(padded), SettingsService.Json);
            return parsed is { Url: not null, Code: not null } && NormalizeUrl(parsed.Url) is { } url
                ? parsed with { Url = url }
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    public sealed record LinkKey(string Url, string Code, string? Name);

    /// <summary>The ids among <paramref name="ids"/> that name libraries of this server.</summary>
    public async Task<List<Guid>> ValidLibrariesAsync(List<Guid>? ids, CancellationToken ct)
    {
        if (ids is null || ids.Count == 0) return [];
        var wanted = ids.Distinct().ToList();
        return await db.Libraries.AsNoTracking().Where(l => wanted.Contains(l.Id)).Select(l => l.Id).ToListAsync(ct);
    }

    // ---- pairing: the answering side ----

    /// <summary>
    /// The other server asks to link. With a valid invite code the link is active and our token
    /// goes back; without one the request waits for our operator, if we accept requests at all.
    /// </summary>
    public async Task<HandshakeResponse> AnswerHandshakeAsync(HandshakeRequest req, CancellationToken ct)
    {
        var own = await ServerIdAsync(ct);
        if (req.ServerId == Guid.Empty || string.IsNullOrWhiteSpace(req.Token)
            || !req.Token.StartsWith(DeviceAuthHandler.TokenPrefix, StringComparison.Ordinal))
            throw new FederationException("invalid_request", "The handshake is incomplete.");
        if (req.ServerId == own)
            throw new FederationException("self", "A server can't link to itself.");
        var url = NormalizeUrl(req.Url) ?? throw new FederationException("invalid_address", "The requester's address is not a web address.");

        bool coded;
        if (!string.IsNullOrWhiteSpace(req.Code))
            coded = invites.TryUse(req.Code) ? true : throw new FederationException("invalid_code", "The code is wrong or has expired.");
        else if ((await settings.GetAsync<FederationSettings>(ct)).AcceptRequests)
            coded = false;
        else
            throw new FederationException("requests_closed", "This server doesn't take link requests without a code.");

        // Re-linking the same server updates its row, so its stored backups stay with it.
        var link = await db.LinkedServers.FirstOrDefaultAsync(l => l.RemoteServerId == req.ServerId, ct);
        if (link == null)
        {
            link = new LinkedServer { RemoteServerId = req.ServerId, BackupQuotaGb = 50 };
            db.LinkedServers.Add(link);
        }
        link.Name = Clip(req.Name, 100);
        link.Url = url;
        link.RemoteVersion = Clip(req.Version, 32);
        link.ProtectedToken = settings.Protect(req.Token);
        link.LastError = null;
        link.LastContactUtc = DateTime.UtcNow;
        link.State = coded ? LinkState.Active : LinkState.WaitingForUs;
        link.VerifyCode = coded ? null : NewVerifyCode();
        if (!coded) link.CreatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // A waiting request gets no token yet, and none handed out before stays valid.
        if (!coded)
            await db.Devices.Where(d => db.Users.Any(u => u.Id == d.UserId && u.LinkedServerId == link.Id)).ExecuteDeleteAsync(ct);

        var token = coded ? await IssueTokenAsync(link, ct) : "";
        logger.LogInformation("Link request from {Name} ({Url}): {State}", link.Name, url, link.State);
        return new HandshakeResponse(coded ? Active : Pending, own, await OwnNameAsync(ct), AppVersion.Current,
            token, link.VerifyCode ?? "");
    }

    /// <summary>
    /// The requester asks how its request stands, proving itself with the token it handed us.
    /// Approved: our token goes back (a fresh one, replacing any earlier). Unknown or refused: Rejected.
    /// </summary>
    public async Task<HandshakeResponse> AnswerStatusAsync(HandshakeStatusRequest req, CancellationToken ct)
    {
        var own = await ServerIdAsync(ct);
        var name = await OwnNameAsync(ct);
        var link = await db.LinkedServers.FirstOrDefaultAsync(l => l.RemoteServerId == req.ServerId, ct);
        if (link == null || !SameToken(settings.Unprotect(link.ProtectedToken), req.Token))
            return new HandshakeResponse(Rejected, own, name, AppVersion.Current, "", "");
        if (link.State == LinkState.WaitingForUs)
            return new HandshakeResponse(Pending, own, name, AppVersion.Current, "", link.VerifyCode ?? "");
        var token = await IssueTokenAsync(link, ct);
        return new HandshakeResponse(Active, own, name, AppVersion.Current, token, "");
    }

    /// <summary>Our operator approves a waiting request; the requester is nudged to check at once.</summary>
    public async Task ApproveAsync(LinkedServer link, List<Guid> share, bool acceptBackups, CancellationToken ct)
    {
        link.State = LinkState.Active;
        link.VerifyCode = null;
        link.SharedLibraryIds = await ValidLibrariesAsync(share, ct);
        link.AcceptBackups = acceptBackups;
        await db.SaveChangesAsync(ct);

        try
        {
            using var cts = Timeout(ct);
            using var res = await Http.SendAsync(Post(link.Url + "/api/federation/handshake/nudge",
                new { serverId = await ServerIdAsync(ct) }), cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Only a shortcut: the requester's monitor checks on its own within a minute.
            logger.LogInformation("Nudging {Name} after approval failed: {Message}", link.Name, ex.Message);
        }
    }

    // ---- pairing: the requesting side ----

    /// <summary>
    /// Asks the server at <paramref name="address"/> (an address, or a key from
    /// <see cref="CreateKey"/>) to link. The row comes back Active, or WaitingForThem with the
    /// verify code both operators see.
    /// </summary>
    public async Task<LinkedServer> RequestAsync(string address, string code, string ownUrl,
        List<Guid> share, bool acceptBackups, CancellationToken ct)
    {
        var url = NormalizeUrl(address);
        if (ParseKey(address) is { } key && (url == null || string.IsNullOrWhiteSpace(code)))
            (url, code) = (key.Url, key.Code);
        if (url == null) throw new FederationException("invalid_address", "That is not a web address.");

        // The service account and its token exist before the request, since the token travels with it.
        var link = new LinkedServer { Url = url, BackupQuotaGb = 50 };
        var token = await IssueTokenAsync(link, ct);

        HandshakeResponse answer;
        try
        {
            var own = await ServerIdAsync(ct);
            using var cts = Timeout(ct);
            using var res = await Http.SendAsync(Post(url + "/api/federation/handshake",
                new HandshakeRequest(own, await OwnNameAsync(ct), ownUrl, AppVersion.Current, token, code?.Trim() ?? "")), cts.Token);
            answer = await ReadAnswerAsync(res, cts.Token);
            if (answer.ServerId == own) throw new FederationException("self", "That address is this server.");
        }
        catch (Exception ex)
        {
            await DropAccountAsync(link.Id);
            if (ex is FederationException) throw;
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            throw new FederationException("unreachable", "The other server can't be reached: " + ex.Message, ex);
        }

        // A server linked before keeps its row; the new account takes the place of the old one.
        var existing = await db.LinkedServers.FirstOrDefaultAsync(l => l.RemoteServerId == answer.ServerId, ct);
        if (existing != null)
        {
            await DropAccountAsync(existing.Id);
            foreach (var account in db.ChangeTracker.Entries<User>().Where(e => e.Entity.LinkedServerId == link.Id))
                account.Entity.LinkedServerId = existing.Id;
            link = existing;
            link.Url = url;
        }
        else
            db.LinkedServers.Add(link);

        link.RemoteServerId = answer.ServerId;
        link.Name = Clip(answer.Name, 100);
        link.RemoteVersion = Clip(answer.Version, 32);
        link.SharedLibraryIds = await ValidLibrariesAsync(share, ct);
        link.AcceptBackups = acceptBackups;
        link.LastError = null;
        link.LastContactUtc = DateTime.UtcNow;
        if (answer.Status == Active)
        {
            link.State = LinkState.Active;
            link.VerifyCode = null;
            link.ProtectedToken = settings.Protect(answer.Token);
        }
        else
        {
            link.State = LinkState.WaitingForThem;
            link.VerifyCode = Clip(answer.VerifyCode, 16);
            // Kept until they approve: the status check proves us with it.
            link.ProtectedToken = settings.Protect(token);
        }
        await db.SaveChangesAsync(ct);
        return link;
    }

    /// <summary>
    /// Asks how our waiting request stands. Approved: the link turns Active with their token.
    /// Refused or unknown there: the link and its account are removed and null comes back.
    /// Unreachable: the state stays, with the error noted.
    /// </summary>
    public async Task<LinkState?> CheckRequestAsync(LinkedServer link, CancellationToken ct)
    {
        if (link.State != LinkState.WaitingForThem) return link.State;
        HandshakeResponse answer;
        try
        {
            using var cts = Timeout(ct);
            using var res = await Http.SendAsync(Post(link.Url + "/api/federation/handshake/status",
                new HandshakeStatusRequest(await ServerIdAsync(ct), settings.Unprotect(link.ProtectedToken) ?? "")), cts.Token);
            answer = await ReadAnswerAsync(res, cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or FederationException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            link.LastError = ex.Message;
            await db.SaveChangesAsync(ct);
            return link.State;
        }

        link.LastContactUtc = DateTime.UtcNow;
        link.LastError = null;
        switch (answer.Status)
        {
            case Active when answer.ServerId == link.RemoteServerId && answer.Token.Length > 0:
                link.State = LinkState.Active;
                link.VerifyCode = null;
                link.ProtectedToken = settings.Protect(answer.Token);
                await db.SaveChangesAsync(ct);
                return LinkState.Active;
            case Rejected:
                logger.LogInformation("Link request to {Name} was refused", link.Name);
                await RemoveAsync(link, ct);
                return null;
            default:
                await db.SaveChangesAsync(ct);
                return link.State;
        }
    }

    // ---- linked servers ----

    /// <summary>Greets an active partner and keeps its name, version and offer current. Null (with LastError) when it can't be reached.</summary>
    public async Task<PeerHello?> HelloAsync(LinkedServer link, CancellationToken ct)
    {
        PeerHello? hello = null;
        try
        {
            using var cts = Timeout(ct);
            using var res = await SendAsync(link, HttpMethod.Get, "/api/peer/hello", null, null, cts.Token);
            if (res.IsSuccessStatusCode)
                hello = await res.Content.ReadFromJsonAsync<PeerHello>(SettingsService.Json, cts.Token);
            link.LastError = hello == null ? $"HTTP {(int)res.StatusCode}" : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or FederationException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            link.LastError = ex.Message;
        }

        if (hello != null)
        {
            if (!string.IsNullOrWhiteSpace(hello.Name)) link.Name = Clip(hello.Name, 100);
            link.RemoteVersion = Clip(hello.Version, 32);
            link.RemoteLibraryCount = hello.Libraries;
            link.RemoteAcceptsBackups = hello.AcceptsBackups;
            link.LastContactUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
        return hello;
    }

    /// <summary>What we tell a partner about ourselves and what we offer it.</summary>
    public async Task<PeerHello> OwnHelloAsync(LinkedServer link, CancellationToken ct) =>
        new(await ServerIdAsync(ct), await OwnNameAsync(ct), AppVersion.Current, link.SharedLibraryIds.Count,
            link.AcceptBackups, link.BackupQuotaGb * 1024L * 1024 * 1024, PeerBackupStore.UsedBytes(paths, link.Id));

    /// <summary>
    /// Ends a link: tells the partner when asked to (best effort), then removes the row, its
    /// service account, the backups the partner stored here and our backup target on it.
    /// </summary>
    public async Task UnlinkAsync(LinkedServer link, bool notify, CancellationToken ct)
    {
        if (notify && link.State == LinkState.Active)
        {
            try
            {
                using var cts = Timeout(ct);
                using var res = await SendAsync(link, HttpMethod.Post, "/api/peer/unlink", null, null, cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or FederationException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                logger.LogInformation("Telling {Name} about the unlink failed: {Message}", link.Name, ex.Message);
            }
        }
        await RemoveAsync(link, ct);
        PeerBackupStore.DeleteAll(paths, link.Id);
        await db.BackupTargets.Where(t => t.LinkedServerId == link.Id).ExecuteDeleteAsync(ct);
        logger.LogInformation("Unlinked {Name}", link.Name);
    }

    /// <summary>A call to the partner's API as this server, for the given profile of ours.</summary>
    public Task<HttpResponseMessage> SendAsync(LinkedServer link, HttpMethod method, string path, HttpContent? content,
        RemoteProfile? profile, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead) =>
        Http.SendAsync(Request(link, method, path, content, profile), completion, ct);

    /// <summary>
    /// A forwarded client call: as <see cref="SendAsync"/>, plus the client's range, conditional
    /// and accept headers; the body is streamed.
    /// </summary>
    public Task<HttpResponseMessage> SendWithHeadersAsync(LinkedServer link, HttpMethod method, string pathAndQuery,
        HttpContent? content, RemoteProfile? profile, IHeaderDictionary headers, CancellationToken ct)
    {
        var request = Request(link, method, pathAndQuery, content, profile);
        foreach (var (name, values) in headers)
            if (name.Equals("Range", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("If-", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Accept", StringComparison.OrdinalIgnoreCase) && !name.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation(name, (IEnumerable<string?>)values);
        return Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    // ---- helpers ----

    private HttpRequestMessage Request(LinkedServer link, HttpMethod method, string path, HttpContent? content, RemoteProfile? profile)
    {
        var token = link.State == LinkState.Active ? settings.Unprotect(link.ProtectedToken) : null;
        if (token == null) throw new FederationException("not_linked", link.Name + " is not linked.");
        var request = new HttpRequestMessage(method, link.Url + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (profile != null) request.Headers.TryAddWithoutValidation(RemoteProfile.Header, profile.Encode());
        // The partner's request guard refuses every non-GET /api call without it.
        if (method != HttpMethod.Get && method != HttpMethod.Head)
            request.Headers.TryAddWithoutValidation(ApiRequestGuard.HeaderName, "1");
        return request;
    }

    private static HttpRequestMessage Post(string url, object body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: SettingsService.Json) };
        request.Headers.TryAddWithoutValidation(ApiRequestGuard.HeaderName, "1");
        return request;
    }

    /// <summary>A handshake answer, or the other server's error code as a FederationException.</summary>
    private static async Task<HandshakeResponse> ReadAnswerAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (!res.IsSuccessStatusCode)
        {
            string? code = null;
            try
            {
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                    code = e.GetString();
            }
            catch (JsonException) { }
            throw new FederationException(code ?? "unreachable", $"The other server refused the request (HTTP {(int)res.StatusCode}{(code == null ? "" : ", " + code)}).");
        }
        return await res.Content.ReadFromJsonAsync<HandshakeResponse>(SettingsService.Json, ct)
               ?? throw new FederationException("unreachable", "The other server sent no answer.");
    }

    /// <summary>
    /// A token for the partner: a device of the link's service account, created with the account
    /// when missing. Any earlier token of the account stops working.
    /// </summary>
    private async Task<string> IssueTokenAsync(LinkedServer link, CancellationToken ct)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.LinkedServerId == link.Id, ct);
        if (user == null)
        {
            var username = "linked-" + link.Id.ToString("N");
            user = new User { Username = username, NormalizedUsername = AuthHelpers.Normalize(username), Role = UserRole.User, LinkedServerId = link.Id };
            db.Users.Add(user);
        }
        else
            await db.Devices.Where(d => d.UserId == user.Id).ExecuteDeleteAsync(ct);

        var token = DeviceAuthHandler.TokenPrefix + AuthHelpers.NewToken();
        db.Devices.Add(new Device
        {
            UserId = user.Id, ProfileId = user.Id, TokenHash = AuthHelpers.HashToken(token), SecurityStamp = user.SecurityStamp,
            Name = Clip(link.Name, 64), Method = "linked-server"
        });
        await db.SaveChangesAsync(ct);
        return token;
    }

    /// <summary>Removes the row and the link's service account (its devices go with it).</summary>
    private async Task RemoveAsync(LinkedServer link, CancellationToken ct)
    {
        await DropAccountAsync(link.Id);
        if (db.Entry(link).State == EntityState.Detached) db.LinkedServers.Attach(link);
        db.LinkedServers.Remove(link);
        await db.SaveChangesAsync(ct);
    }

    private async Task DropAccountAsync(Guid linkId)
    {
        var ids = await db.Users.Where(u => u.LinkedServerId == linkId).Select(u => u.Id).ToListAsync();
        await db.Profiles.Where(p => ids.Contains(p.UserId)).ExecuteDeleteAsync();
        await db.Users.Where(u => ids.Contains(u.Id)).ExecuteDeleteAsync();
        foreach (var entry in db.ChangeTracker.Entries<User>().Where(e => ids.Contains(e.Entity.Id)).ToList())
            entry.State = EntityState.Detached;
    }

    private static CancellationTokenSource Timeout(CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(CallTimeout);
        return cts;
    }

    private static bool SameToken(string? stored, string? presented) =>
        stored != null && presented != null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(presented));

    /// <summary>Six digits both operators can compare before approving.</summary>
    private static string NewVerifyCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    private static string Clip(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }
}
