using System.Security.Claims;
using System.Text.Encodings.Web;
using Marquee.Server.Clients;
using Marquee.Server.Data;
using Marquee.Server.Federation;
using Marquee.Server.Groups;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Marquee.Server.Auth;

/// <summary>Clientgeräte authentifizieren sich per Bearer-Token. Der Handler erzeugt
/// dieselbe Identität wie das Cookie (<see cref="AuthHelpers.CreatePrincipal"/>) und
/// ergänzt die Geräte-ID. Tokens (<see cref="AuthHelpers.NewToken"/>) werden nur
/// gehasht gespeichert.</summary>
public sealed class DeviceAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string TokenPrefix = "nfd_";

    public const string SchemeName  = "Device";
    /// <summary>Schema-Auswahl: Browser erhalten Cookie-, Clients Bearer-Authentifizierung.</summary>
    public const string SmartScheme = "CookieOrDevice";

    public const string DeviceClaim = "marquee:device";

    /// <summary>Trägt die Anfrage ein Bearer-Token?</summary>
    public static bool HasBearer(HttpContext http)
        => http.Request.Headers.Authorization.ToString()
               .StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // NoResult, not Fail, so the cookie scheme can still authenticate the request.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();       // kein Gerätetoken - andere Schemata prüfen lassen

        // Everything after "Bearer " is taken, with surrounding whitespace trimmed.
        var (principal, error) = await AuthenticateTokenAsync(Context, header["Bearer ".Length..].Trim());
        if (principal is null)
        {
            // Only insecure_connection is kept for the challenge body; every other failure gets a
            // bare 401.
            if (error == "insecure_connection")
                Context.Items["auth_error"] = error;
            return AuthenticateResult.Fail(error ?? "invalid_token");
        }
        return AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
    }

    /// <summary>Prüft ein Geräte-Token und liefert die Identität oder einen Fehlercode
    /// (invalid_token, insecure_connection).</summary>
    internal static async Task<(ClaimsPrincipal? Principal, string? Error)> AuthenticateTokenAsync(
        HttpContext context, string token)
    {
        if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal))
            return (null, "invalid_token");

        var db   = context.RequestServices.GetRequiredService<MarqueeDb>();
        var hash = AuthHelpers.HashToken(token);
        // Tracked on purpose, because the row may be removed or updated below.
        var device = await db.Devices.FirstOrDefaultAsync(d => d.TokenHash == hash);
        if (device is null)
            return (null, "invalid_token");
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == device.UserId);
        // The device stores the stamp it was issued with. Once the stamp changes, the row is
        // deleted, and later requests fail at the hash lookup.
        if (user is null || user.Disabled || user.SecurityStamp != device.SecurityStamp)
        {
            db.Devices.Remove(device);           // ungültig geworden: Token entfernen
            await db.SaveChangesAsync();
            return (null, "invalid_token");
        }

        // Verbindungsrichtlinie der Clients prüfen (HTTPS bzw. Heimnetz).
        var client = await context.RequestServices.GetRequiredService<SettingsService>()
            .GetAsync<ClientSettings>();
        // The policy is checked only after the token proved valid, so a bad token reports
        // invalid_token. A refused connection keeps the device row.
        if (!IsConnectionAllowed(context, client.ConnectionPolicy))
            return (null, "insecure_connection");

        Profile? profile;
        // For a linked server the profile comes only from the request header; the device's
        // ProfileId is not used.
        if (user.LinkedServerId is not null)
        {
            // Verknüpfter Server: das Profil kommt aus dem Kopf der Anfrage.
            profile = await RemoteProfiles.ResolveAsync(db, user, context.Request.Headers["X-NoFlix-Remote-Profile"]);
        }
        else
        {
            // The stored profile must belong to this user; otherwise the main profile is used.
            profile = await db.Profiles.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == device.ProfileId && p.UserId == user.Id)
                ?? await AuthHelpers.MainProfileAsync(db, user);
        }

        var now = DateTime.UtcNow;
        var address = context.Connection.RemoteIpAddress?.ToString();
        // Writes at most once every 5 minutes unless the address changes. For example, last seen
        // at 10:00 with the same address: a request at 10:03 writes nothing, one at 10:06 writes.
        if (now - device.LastSeenAtUtc > SeenInterval || device.LastAddress != address)
        {
            device.LastSeenAtUtc = now;                   // nur alle paar Minuten - kein Schreiben
            device.LastAddress   = address;               // pro Anfrage, aber nah genug an "jetzt"
            await db.SaveChangesAsync();
        }

        ConnectionRoutes.Seen(device.Id, context);

        // Verknüpfte Server erscheinen nicht im Anmeldeprotokoll.
        if (user.LinkedServerId is null)
            await LoginLog.TouchAsync(db, user, context, LoginLog.AppClient(device.Platform, device.AppVersion, device.Method) + (device.Name.Length > 0 ? " (" + device.Name + ")" : ""));

        return (await CreatePrincipalAsync(db, user, profile, device), null);
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        // Bei unsicherer Verbindung den Fehlercode mitsenden, damit der Client
        // ihn anzeigen kann.
        if (Context.Items["auth_error"] is string error)
            await Response.WriteAsJsonAsync(new { error });
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    }

    /// <summary>Baut die Cookie-Identität für das Geräteschema nach und ergänzt die
    /// Geräte-ID.</summary>
    internal static async Task<ClaimsPrincipal> CreatePrincipalAsync(
        MarqueeDb db, User user, Profile profile, Device device)
    {
        var access = await GroupAccess.ForUserAsync(db, user);
        var single = AuthHelpers.CreatePrincipal(user, profile, access);
        // An explicit name and role claim type keep Identity.Name and IsInRole working as on the
        // cookie principal.
        var identity = new ClaimsIdentity(single.Claims, SchemeName,
            ClaimTypes.Name, ClaimTypes.Role);
        identity.AddClaim(new Claim(DeviceClaim, device.Id.ToString()));
        return new ClaimsPrincipal(identity);
    }

    /// <summary>Any erlaubt jede Verbindung, AlwaysSecure nur HTTPS, sonst HTTPS oder
    /// das Heimnetz.</summary>
    public static bool IsConnectionAllowed(HttpContext http, ConnectionPolicy policy)
        => policy switch
        {
            ConnectionPolicy.Any          => true,
            ConnectionPolicy.AlwaysSecure => http.Request.IsHttps,
            _                             => http.Request.IsHttps || IsHomeAddress(http.Connection.RemoteIpAddress),
        };

    /// <summary>Liegt die Adresse im lokalen Netz?</summary>
    public static bool IsHomeAddress(System.Net.IPAddress? address)
        => address is not null && Infrastructure.NetworkAddress.IsLocal(address);

    static readonly TimeSpan SeenInterval = TimeSpan.FromMinutes(5);
}

public static class DevicePrincipalExtensions
{
    /// <summary>Geräte-ID einer Bearer-Anmeldung; bei Cookies null.</summary>
    public static Guid? DeviceId(this ClaimsPrincipal principal)
        => Guid.TryParse(principal.FindFirstValue(DeviceAuthHandler.DeviceClaim), out var id) ? id : null;
}
