/*
 * Registers client devices against a user account and issues each one a bearer token, either from
 * a username and password or through QuickConnect pairing. In QuickConnect, an unauthenticated
 * device starts a request, a signed-in user approves its code, and the device then polls with its
 * secret to collect the token. The shared QuickConnect object carries that state: approve writes
 * the token onto the request and poll reads it back. Both pairing paths end in CreateDeviceAsync,
 * which stores only a hash of the token and writes a login-log entry. Signed-in users manage their
 * own devices, and admin routes reach every device except linked-server ones.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Marquee.Server.Clients;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Marquee.Server.Auth;

// Device registry, QuickConnect pairing and credential login.
// Depends on AuthEndpoints.MeAsync and AuthHelpers.MainProfileAsync.
public static class DeviceEndpoints
{
    // A device's own description of itself.
    public sealed record DeviceInfo(string? Name, [property: JsonConverter(typeof(LenientPlatformConverter))] ClientPlatform? Platform, string? AppVersion, string? InstallId);

    // Platform never fails a request: a new client may send more platforms
    // than this build knows, and an unknown one becomes `other` rather than
    // a 400 that would stop the pairing outright.
    public sealed class LenientPlatformConverter : JsonConverter<ClientPlatform?>
    {
        /// <summary>
        /// Accepts null, number and string tokens. A number such as 3 is kept only if 3 is a
        /// defined member, otherwise it becomes Other. A number that does not fit an Int32 falls
        /// through to the Skip below. A string is parsed case-insensitively, so "androidtv" matches
        /// AndroidTv. Numeric text such as "2" is forced to Other by the int.TryParse test, even
        /// though Enum.TryParse would accept it.
        /// </summary>
        public override ClientPlatform? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.Number when reader.TryGetInt32(out var n):
                    return (ClientPlatform)(Enum.IsDefined((ClientPlatform)n) ? n : (int)ClientPlatform.Other);
                case JsonTokenType.String:
                    var text = reader.GetString();
                    return Enum.TryParse<ClientPlatform>(text, ignoreCase: true, out var p)
                        && Enum.IsDefined(p) && !int.TryParse(text, out _) ? p : ClientPlatform.Other;
            }
            // Any other token, such as an object, array or boolean, is consumed whole so the
            // reader resumes after the value; it yields Other instead of failing.
            reader.Skip();
            return ClientPlatform.Other;
        }

        /// <summary>
        /// Writes the member name rather than its number, so the output reads back through the
        /// string branch of Read.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ClientPlatform? value, JsonSerializerOptions options)
        {
            if (value is null) writer.WriteNullValue(); else writer.WriteStringValue(value.Value.ToString());
        }
    }

    public sealed record DeviceLoginRequest(string Username, string Password, DeviceInfo Device);
    public sealed record QuickConnectStartRequest(DeviceInfo Device);
    public sealed record QuickConnectPollRequest(string Secret);
    public sealed record QuickConnectApproveRequest(string Code);
    public sealed record RenameRequest(string Name);

    // A real hash nobody's password matches, verified (and thrown away)
    // whenever the username is unknown, so an unknown user takes as long
    // to reject as a wrong password - no username-enumeration oracle.
    private static readonly string DummyHash = AuthHelpers.Hasher.HashPassword(new User { Username = "x" }, Guid.NewGuid().ToString());

    /// <summary>
    /// Every route here sits under /api. The device-management routes further down also require an
    /// authenticated user.
    /// </summary>
    public static void MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api");

        // --- Registering a device with its own password -------------
        //
        // QuickConnect is the way most clients pair: the signed-in user
        // approves a code. This covers the rest - a television or kiosk
        // that can take credentials directly.
        api.MapPost("/auth/device/login", async (DeviceLoginRequest req, MarqueeDb db, HttpContext http, SettingsService settings, CancellationToken ct) =>
        {
            // The connection policy is checked before anything else, so no lockout lookup or
            // password check runs over a disallowed connection.
            var access = (await settings.GetAsync<ClientSettings>(ct)).ConnectionPolicy;
            if (!DeviceAuthHandler.IsConnectionAllowed(http, access))
                return Results.Json(new { Error = "insecure_connection" }, statusCode: 403);
            // Lockout is checked before the password is verified, so a locked account gets the
            // lock response even when the password is right.
            if (await SecurityGuard.LockedMinutesAsync(db, settings, http, req.Username, ct) is { } lockedMinutes)
                return SecurityGuard.LockedResult(lockedMinutes);
            var (user, error) = await CheckPasswordAsync(db, req.Username, req.Password, ct);
            if (user is null)
            {
                // The device info is cleaned here as well, so the failure log records the
                // sanitized name and platform instead of raw client text.
                var (n, p, v, id) = Clean(req.Device);
                await LoginLog.FailedAsync(db, http, req.Username, error, "app", LoginLog.AppClient(p, v, "app"), n, ct);
                // account_disabled only comes back after the password has verified, so the 403 is
                // seen only by someone who already knows the password. Every other failure gets a
                // 401.
                return Results.Json(new { Error = error }, statusCode: error == "account_disabled" ? 403 : 401);
            }
            // The user is a tracked entity, so this timestamp and any rehash from
            // CheckPasswordAsync are persisted by the SaveChangesAsync inside CreateDeviceAsync.
            user.LastLoginAtUtc = DateTime.UtcNow;
            var (device, token) = await CreateDeviceAsync(db, user, req.Device, "password", http, ct);
            // The plain token appears only in this response; the database keeps just its hash.
            return Results.Ok(new { AccessToken = token, device.Id, User = await AuthEndpoints.MeAsync(db, user, await AuthHelpers.MainProfileAsync(db, user)) });
        }).RequireRateLimiting("auth");

        // --- QuickConnect --------------------------------------------

        api.MapPost("/auth/quick-connect/start", async (QuickConnectStartRequest req, QuickConnect qc, SettingsService settings, HttpContext http, CancellationToken ct) =>
        {
            var access = await settings.GetAsync<ClientSettings>(ct);
            // The feature flag is tested before the connection policy, so a disabled feature
            // reports quick_connect_disabled even over a disallowed connection.
            if (!access.QuickConnect) return Results.Json(new { Error = "quick_connect_disabled" }, statusCode: 403);
            // A short pairing code needs no credentials, so over plain HTTP
            // it arrives as readably as a password - and links a fresh device.
            if (!DeviceAuthHandler.IsConnectionAllowed(http, access.ConnectionPolicy))
                return Results.Json(new { Error = "insecure_connection" }, statusCode: 403);
            // Any InvalidOperationException from Start is reported as too_many_requests with
            // status 429.
            try
            {
                var (name, platform, appVersion, installId) = Clean(req.Device);
                var request = qc.Start(name, platform, appVersion, installId);
                // The device shows Code to the user, who enters it on the link page, and keeps
                // Secret for the poll and cancel calls.
                return Results.Ok(new { request.Code, request.Secret, ExpiresAt = request.ExpiresAt.UtcDateTime, EnterEndpoint = "/link" });
            }
            catch (InvalidOperationException)
            {
                return Results.Json(new { Error = "too_many_requests" }, statusCode: 429);
            }
        }).RequireRateLimiting("auth");

        api.MapPost("/auth/quick-connect/poll", async (QuickConnectPollRequest req, QuickConnect qc, MarqueeDb db, CancellationToken ct) =>
        {
            // A null request yields "expired" when the out flag says so, and "pending" otherwise,
            // which includes a secret that matches nothing.
            var request = qc.Poll(req.Secret, out var expired);
            if (request is null) return Results.Ok(new { Status = expired ? "expired" : "pending" });
            // The request exists but approve has not set its token yet.
            if (request.Token is null) return Results.Ok(new { Status = "pending", ExpiresAt = request.ExpiresAt.UtcDateTime });
            // The device row is found by hashing the token the same way CreateDeviceAsync stored
            // it.
            var device = await db.Devices.AsNoTracking().FirstAsync(d => d.TokenHash == AuthHelpers.HashToken(request.Token), ct);
            var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == device.UserId, ct);
            return Results.Ok(new { Status = "approved", AccessToken = request.Token, device.Id, User = await AuthEndpoints.MeAsync(db, user, await AuthHelpers.MainProfileAsync(db, user)) });
        }).RequireRateLimiting("poll");

        // Always answers 204, whether or not the secret matched a request.
        api.MapPost("/auth/quick-connect/cancel", (QuickConnectPollRequest req, QuickConnect qc) =>
        {
            qc.Cancel(req.Secret);
            return Results.NoContent();
        });

        // --- The link page, on a signed-in client --------------------

        var user = api.MapGroup("").RequireAuthorization();

        // Lets the approving user see which device is asking before approving it; an unknown code
        // gives 404.
        user.MapGet("/quick-connect/{code}", (string code, QuickConnect qc) =>
        {
            var request = qc.Find(code);
            return request is null
                ? Results.NotFound(new { Error = "code_not_found" })
                : Results.Ok(new { request.Code, request.DeviceName, request.Platform, request.AppVersion, ExpiresAt = request.ExpiresAt.UtcDateTime });
        });

        user.MapPost("/quick-connect/approve", async (QuickConnectApproveRequest req, QuickConnect qc, MarqueeDb db, HttpContext http, SettingsService settings, CancellationToken ct) =>
        {
            // The flag is checked again at approval, so turning QuickConnect off also blocks
            // requests that were already started.
            if (!(await settings.GetAsync<ClientSettings>(ct)).QuickConnect)
                return Results.Json(new { Error = "quick_connect_disabled" }, statusCode: 403);
            // Pairing a new device grants it an access token - the same
            // account-level power as handing it a password - so a child cannot
            // authorise one.
            if (AuthHelpers.IsKids(http.User))
                return Results.Json(new { Error = "not_allowed_for_kids" }, statusCode: 403);
            var request = qc.Find(req.Code);
            if (request is null) return Results.NotFound(new { Error = "code_not_found" });

            // Loaded tracked, because CreateDeviceAsync saves through the same context.
            var user = await db.Users.FirstAsync(u => u.Id == AuthHelpers.UserId(http.User), ct);
            // http is passed as null, so the approver's address is not recorded as the new
            // device's LastAddress.
            var (device, token) = await CreateDeviceAsync(db, user, new DeviceInfo(request.DeviceName, request.Platform, request.AppVersion, request.InstallId), "quick-connect", null, ct);
            // Setting the token here is what lets the device's next poll return "approved".
            request.Token = token;
            request.ApprovedBy = user.Username;
            // Current compares against the approver's own device id, so it is false for the device
            // just created unless the two ids match.
            return Results.Ok(DeviceSummary(device, http.User.DeviceId()));
        }).RequireRateLimiting("auth");

        user.MapGet("/devices", async (MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            var userId = AuthHelpers.UserId(principal);
            // Sorting happens in memory after the owner-filtered load.
            var devices = await db.Devices.AsNoTracking().Where(d => d.UserId == userId).ToListAsync(ct);
            return Results.Ok(devices.OrderByDescending(d => d.LastSeenAtUtc).Select(d => DeviceSummary(d, principal.DeviceId())));
        });

        user.MapPut("/devices/{id:guid}", async (Guid id, RenameRequest req, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // Another user's device id gives 404, the same answer as an id that does not exist.
            var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id && d.UserId == AuthHelpers.UserId(principal), ct);
            if (device is null) return Results.NotFound();
            var name = CleanName(req.Name);
            // A name that CleanName rejects, for example one longer than 64 characters after
            // trimming, gives 400 and leaves the device unchanged.
            if (name is null) return Results.BadRequest(new { Error = "invalid_name" });
            device.Name = name;
            await db.SaveChangesAsync(ct);
            return Results.Ok(DeviceSummary(device, principal.DeviceId()));
        });

        user.MapDelete("/devices/{id:guid}", async (Guid id, MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // Scoped to the caller's devices and answers 204 either way, so an id belonging to
            // someone else reveals nothing.
            await db.Devices.Where(d => d.Id == id && d.UserId == AuthHelpers.UserId(principal)).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });

        // Signing out removes the device, so its token stops working at once.
        user.MapPost("/auth/device/logout", async (MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // A principal without a device id claim deletes nothing and still gets 204.
            if (principal.DeviceId() is { } id)
                await db.Devices.Where(d => d.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });
    }

    // Administration reaches every device on the server, not just its owner's.
    public static void MapDeviceAdminEndpoints(this RouteGroupBuilder admin)
    {
        admin.MapGet("/devices", async (MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct) =>
        {
            // Devices paired through a linked server are left out of this
            // list, so they cannot be renamed or revoked from here.
            var devices = await db.Devices.AsNoTracking().Where(d => d.Method != "linked-server").ToListAsync(ct);
            // Usernames and profile names are loaded whole into dictionaries; GetValueOrDefault
            // gives null for an id missing from either.
            var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username, ct);
            var profiles = await db.Profiles.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            return Results.Ok(devices.OrderByDescending(d => d.LastSeenAtUtc).Select(d => new
            {
                Device = DeviceSummary(d, principal.DeviceId()), Username = users.GetValueOrDefault(d.UserId), ProfileName = profiles.GetValueOrDefault(d.ProfileId), d.LastAddress,
            }));
        });

        admin.MapDelete("/devices/{id:guid}", async (Guid id, MarqueeDb db, CancellationToken ct) =>
        {
            // Deletes by id alone, with no owner or Method condition, and answers 204 whether or
            // not a row matched.
            await db.Devices.Where(d => d.Id == id).ExecuteDeleteAsync(ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Current is true only for the device making the request; a null current never matches.
    /// </summary>
    internal static object DeviceSummary(Device d, Guid? current) =>
        new { d.Id, d.Name, d.Platform, d.AppVersion, d.Method, d.CreatedAtUtc, d.LastSeenAtUtc, Current = current == d.Id };

    internal static async Task<(Device Device, string Token)> CreateDeviceAsync(MarqueeDb db, User user, DeviceInfo info, string method, HttpContext? http, CancellationToken ct)
    {
        var (name, platform, appVersion, installId) = Clean(info);

        // A client re-pairing under the same install id replaces its own
        // earlier registration rather than littering the list with copies.
        if (installId is not null)
            await db.Devices.Where(d => d.UserId == user.Id && d.InstallId == installId).ExecuteDeleteAsync(ct);

        // The token is built as "nfd_" plus AuthHelpers.NewToken(); only its hash is stored, and
        // the plain value is returned once to the caller.
        var token = "nfd_" + AuthHelpers.NewToken();
        var device = new Device
        {
            UserId = user.Id, ProfileId = user.Id, TokenHash = AuthHelpers.HashToken(token), SecurityStamp = user.SecurityStamp,
            Name = name, Platform = platform, AppVersion = appVersion, InstallId = installId,
            Method = method, LastAddress = http?.Connection.RemoteIpAddress?.ToString(),
        };
        db.Devices.Add(device);
        // The same save also persists the caller's pending changes to the tracked user.
        await db.SaveChangesAsync(ct);
        // Password logins are logged as "app"; every other method is logged under its own name.
        await LoginLog.SucceededAsync(db, http, user, method == "password" ? "app" : method, LoginLog.AppClient(platform, appVersion, method), name, ct);
        return (device, token);
    }

    /// <summary>
    /// A missing platform becomes Other. A missing or invalid name falls back to a platform label,
    /// for example AndroidTv with name "\n" gives "Android TV". AppVersion is kept only if it is 1
    /// to 32 characters after trimming. InstallId is kept only if it is 8 to 64 ASCII letters,
    /// digits or hyphens, so "ab-12345" passes but "ab_12345" becomes null and skips re-pairing
    /// replacement.
    /// </summary>
    private static (string Name, ClientPlatform Platform, string? AppVersion, string? InstallId) Clean(DeviceInfo? info)
    {
        var platform = info?.Platform ?? ClientPlatform.Other;
        var name = CleanName(info?.Name) ?? platform switch
        {
            ClientPlatform.Windows => "Windows", ClientPlatform.Android => "Android", ClientPlatform.AndroidTv => "Android TV",
            ClientPlatform.MacOS => "macOS", ClientPlatform.Linux => "Linux", ClientPlatform.Kodi => "Kodi", _ => "App",
        };
        var appVersion = info?.AppVersion?.Trim() is { Length: > 0 and <= 32 } v ? v : null;
        var installId = info?.InstallId?.Trim() is { Length: >= 8 and <= 64 } i && i.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? i : null;
        return (name, platform, appVersion, installId);
    }

    // Control characters are stripped (NUL/newlines are how log lines get
    // forged), then the trimmed name has to fit the shared limit - a name
    // made up entirely of control characters counts as no name at all.
    private static string? CleanName(string? name)
    {
        var cleaned = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned is { Length: > 0 and <= 64 } ? cleaned : null;
    }

    internal static async Task<(User? User, string? Error)> CheckPasswordAsync(MarqueeDb db, string username, string? password, CancellationToken ct)
    {
        // A null username normalizes from an empty string instead of throwing.
        var normalized = AuthHelpers.Normalize(username ?? "");
        var account = await db.Users.FirstOrDefaultAsync(u => u.NormalizedUsername == normalized, ct);
        if (account is null)
        {
            // The result is discarded; the call only makes the unknown-user path take comparable
            // time.
            AuthHelpers.Hasher.VerifyHashedPassword(new User { Username = "x" }, DummyHash, password ?? "");
            return (null, "invalid_credentials");
        }
        // An account with no stored password hash counts as a failed match without calling the
        // hasher, so it cannot sign in by password here.
        var result = string.IsNullOrEmpty(account.PasswordHash)
            ? Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed
            : AuthHelpers.Hasher.VerifyHashedPassword(account, account.PasswordHash, password ?? "");
        if (result == Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed)
            return (null, "invalid_credentials");
        if (account.Disabled) return (null, "account_disabled");
        // An older hash format verified above; swap in the current one now
        // that the plaintext is known.
        if (result == Microsoft.AspNetCore.Identity.PasswordVerificationResult.SuccessRehashNeeded)
            account.PasswordHash = AuthHelpers.Hasher.HashPassword(account, password!);
        return (account, null);
    }
}
