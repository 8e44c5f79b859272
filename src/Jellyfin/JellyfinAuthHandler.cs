using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Marquee.Server.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Marquee.Server.Jellyfin;

/// <summary>
/// The client identity from an <c>Authorization: MediaBrowser …</c> /
/// <c>X-Emby-Authorization</c> header, plus the access token (which can
/// arrive as a header or, for progressive media streaming, a query
/// param).
/// </summary>
public sealed record JellyfinClientInfo(
    string? Client,
    string? Device,
    string? DeviceId,
    string? Version,
    string? Token);

public sealed partial class JellyfinAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Jellyfin";

    /// <summary>The Jellyfin API lives under this prefix on the same
    /// host/port as Marquee (the Jellyfin base URL is
    /// <c>http://host:port/jellyfin</c>).</summary>
    public const string PathBase = "/jellyfin";

    /// <summary>
    /// Segment match: "/jellyfin" and "/jellyfin/..." qualify, "/jellyfinx" does not.
    /// </summary>
    public static bool IsJellyfinPath(HttpContext http)
        => http.Request.Path.StartsWithSegments(PathBase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>Client="Jellyfin Web", Device="Firefox", DeviceId="…",
    /// Version="10.10.3"</c> — optionally with a
    /// <c>Token="…"</c> pair sprinkled in. Case-insensitive keys.
    /// </summary>
    [GeneratedRegex("""(\w+)\s*=\s*"([^"]*)"|(\w+)\s*=\s*([^,\s"]+)""")]
    private static partial Regex Pair();

    public static JellyfinClientInfo Read(HttpRequest request)
    {
        // X-Emby-Authorization wins; Authorization is only parsed for client fields when that
        // header is empty and carries a MediaBrowser or Emby scheme, so Bearer and other schemes
        // are never fed to the pair regex.
        var raw = request.Headers["X-Emby-Authorization"].ToString();
        var auth = request.Headers.Authorization.ToString();
        if (raw.Length == 0 &&
            (auth.StartsWith("MediaBrowser", StringComparison.OrdinalIgnoreCase) ||
             auth.StartsWith("Emby", StringComparison.OrdinalIgnoreCase)))
            raw = auth;

        var values = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        // Each match fills either groups 1 and 2 (quoted value, may hold commas and spaces) or
        // groups 3 and 4 (bare value); a repeated key keeps its last value.
        foreach (Match match in Pair().Matches(raw))
        {
            var key = match.Groups[1].Success
                ? match.Groups[1].Value
                : match.Groups[3].Value;
            var val = match.Groups[2].Success
                ? match.Groups[2].Value
                : match.Groups[4].Value;
            // Values are percent-decoded, so Device="My%20Phone" is stored as "My Phone".
            values[key] = Uri.UnescapeDataString(val);
        }
        // Empty values count as absent, the same as a missing key.
        string? Get(string key) =>
            values.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

        // Token sources in priority order: the Token pair, the two token headers, the two query
        // params (media URLs can't set headers), then Bearer. FirstOf skips blank ones and trims
        // the winner.
        var token = FirstOf(
            Get("Token"),
            request.Headers["X-Emby-Token"].ToString(),
            request.Headers["X-MediaBrowser-Token"].ToString(),
            request.Query["api_key"].ToString(),
            request.Query["ApiKey"].ToString(),
            auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? auth[7..]
                : null);

        return new(
            Get("Client"),
            Get("Device"),
            Get("DeviceId"),
            Get("Version"),
            token);
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var info = Read(Request);
        // No token gives NoResult rather than Fail, so anonymous Jellyfin endpoints and other
        // schemes still get their turn.
        if (info.Token is null)
            return AuthenticateResult.NoResult();

        var (principal, error) = await DeviceAuthHandler.AuthenticateTokenAsync(Context, info.Token);
        // A null error from the token check still fails, under "invalid_token".
        return principal is null
            ? AuthenticateResult.Fail(error ?? "invalid_token")
            : AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    // The endpoints decide what's authorized (API-key vs device scope), so
    // these just answer bare 401/403 without redirect-to-login.
    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first candidate that isn't blank, trimmed; null when none is.
    /// </summary>
    internal static string? FirstOf(params string?[] candidates)
        => candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim();
}

/// <summary>
/// Wide-open CORS for the <c>/jellyfin</c> API: Jellyfin clients use many
/// origins (native apps, capacitor:// and the like) and present the token
/// via headers rather than ambient cookies, so allowing any origin grants
/// nothing the credentials don't already grant.
/// </summary>
public sealed class JellyfinCors(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (!JellyfinAuthHandler.IsJellyfinPath(context))
        {
            await next(context);
            return;
        }
        var headers = context.Response.Headers;
        headers.AccessControlAllowOrigin = "*";
        headers.AccessControlAllowMethods = "GET, POST, PUT, DELETE, OPTIONS, HEAD";
        // Echoing the headers a preflight asks for lets any client-specific header through; the
        // fixed list applies only when none are requested.
        headers.AccessControlAllowHeaders = context.Request.Headers
            .AccessControlRequestHeaders is { Count: > 0 } req
            ? req.ToString()
            : "Accept, Authorization, Content-Type, Range, X-Emby-Authorization, X-Emby-Token, X-MediaBrowser-Token";
        headers.AccessControlExposeHeaders = "Content-Range, Content-Length, Accept-Ranges";
        // Preflight results may be cached for 86400 seconds, one day.
        headers.AccessControlMaxAge = "86400";
        // Preflights end here with 204 and never reach authentication or the endpoints.
        if (HttpMethods.IsOptions(context.Request.Method))
        {
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            return;
        }
        await next(context);
    }
}

/// <summary>
/// The LAN-side Jellyfin UDP broadcast discovery responder: clients skip
/// typing the server address. It only runs while the Jellyfin API module
/// and its discovery setting are both on, and answers local askers with a
/// unicast reply.
/// </summary>
public sealed class JellyfinDiscovery(
    IServiceScopeFactory scopes,
    Infrastructure.ServerConfig config,
    ILogger<JellyfinDiscovery> logger) : BackgroundService
{
    public const int Port = 7359;

    private UdpClient? _udp;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Discovery needs the Jellyfin API module AND its discovery setting.
        // A failed settings read counts as off for this round. The settings
        // are re-read every 15 seconds, so changes take effect without a
        // restart.
        while (!stoppingToken.IsCancellationRequested)
        {
            bool on = false;
            try
            {
                using var scope = scopes.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<Settings.SettingsService>();
                var app = await settings.GetAsync<Settings.ModuleSettings>(stoppingToken);
                on = app.JellyfinApi
                    && (await settings.GetAsync<JellyfinApiSettings>(stoppingToken)).Discovery;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Jellyfin discovery settings");
            }
            // Bind only on an off-to-on change; while already bound, nothing happens.
            if (on && _udp is null)
            {
                try
                {
                    _udp = new UdpClient(
                        new System.Net.IPEndPoint(System.Net.IPAddress.Any, Port))
                    {
                        EnableBroadcast = true,
                    };
                    // Not awaited: the listener ends on its own when the socket is disposed or the
                    // service stops.
                    _ = ListenAsync(_udp, stoppingToken);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    logger.LogInformation(
                        "Jellyfin discovery not available on UDP {Port}: {Message}",
                        Port, ex.Message);
                    // Left unbound, so the next round retries the bind after the back-off and the
                    // usual 15-second wait.
                    _udp = null;
                    on = false;
                    // Back off: a binding held by another process may
                    // clear up.
                    await Delay(TimeSpan.FromMinutes(5), stoppingToken);
                }
            }
            else if (!on && _udp is not null)
            {
                // The setting went off: closing the port is the off.
                _udp.Dispose();
                _udp = null;
            }
            await Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
        _udp?.Dispose();
    }

    /// <summary>
    /// Cancellation is swallowed so the outer loop exits through its condition and still disposes
    /// the socket.
    /// </summary>
    private static async Task Delay(TimeSpan time, CancellationToken ct)
    {
        try { await Task.Delay(time, ct); }
        catch (OperationCanceledException) { }
    }

    private async Task ListenAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult packet;
            try { packet = await udp.ReceiveAsync(ct); }
            // A reset reported for an earlier reply leaves the socket usable: keep listening.
            catch (System.Net.Sockets.SocketException ex) when (
                ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset)
            { continue; }
            // Disposed because discovery was turned off after this loop
            // started: stop.
            catch (Exception ex) when (
                ex is ObjectDisposedException or OperationCanceledException
                    or System.Net.Sockets.SocketException)
            { break; }

            // Malformed or off-LAN datagrams get no reply at all.
            if (!IsQuestion(packet.Buffer) ||
                !Infrastructure.NetworkAddress.IsLocal(packet.RemoteEndPoint.Address))
                continue;
            try
            {
                using var scope = scopes.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<Settings.SettingsService>();
                var name = (await settings.GetAsync<Settings.GeneralSettings>(ct)).ServerName;
                var serverId = await JellyfinEndpoints.ServerIdAsync(settings, ct);
                // The reply names the interface the asker's route uses, so a multi-homed host
                // gives each subnet an address it can reach.
                var reply = Answer(
                    LocalAddressFor(packet.RemoteEndPoint.Address),
                    config.Port, serverId, name);
                await udp.SendAsync(reply, packet.RemoteEndPoint, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Jellyfin discovery answer failed");
            }
        }
    }

    /// <summary>
    /// The whole datagram is decoded and searched case-insensitively, so extra text around the
    /// question still counts.
    /// </summary>
    public static bool IsQuestion(byte[] buffer)
        => Encoding.UTF8.GetString(buffer).Trim()
            .Contains("who is JellyfinServer?", StringComparison.OrdinalIgnoreCase);

    public static byte[] Answer(
        System.Net.IPAddress local, int port, Guid serverId, string name)
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            Address = $"http://{(local.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"[{local}]" : local.ToString())}:{port}{JellyfinAuthHandler.PathBase}",
            Id = serverId.ToString("N"),
            Name = name,
            EndpointAddress = (string?)null,
        });

    /// <summary>The interface the asker's route goes out on — connect a UDP
    /// socket (no packet sent) and read the chosen local address.</summary>
    private static System.Net.IPAddress LocalAddressFor(System.Net.IPAddress remote)
    {
        using var socket = new System.Net.Sockets.Socket(
            remote.AddressFamily, System.Net.Sockets.SocketType.Dgram,
            System.Net.Sockets.ProtocolType.Udp);
        // Connecting a UDP socket sends nothing; it only picks a route, so the port just has to be
        // valid.
        socket.Connect(remote, 9);
        return (socket.LocalEndPoint as System.Net.IPEndPoint)?.Address
            ?? System.Net.IPAddress.Loopback;
    }
}
