/*
 * Maps the /api endpoints for first-run admin setup, cookie login and logout, the signed-in
 * account view, preference and password changes, and invite acceptance. The handlers share a few
 * helpers. ValidateNew and NewUser build accounts. SignIn either rebinds a device session's
 * profile or issues the auth cookie. CurrentProfileAsync resolves the active profile from the
 * principal, and MeAsync builds the account JSON that most successful calls return. Changes are
 * saved before SignIn and MeAsync run, because MeAsync re-reads profiles from the database. Setup,
 * login and invite accept share the "auth" rate-limiting policy.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Auth;

public static class AuthEndpoints
{
    /// <summary>
    /// Whitelist of UI languages. The preferences endpoint rejects anything else with
    /// unsupported_language, NewUser falls back to "en", and invite claiming keeps the account's
    /// existing language.
    /// </summary>
    public static readonly string[] UiLanguages = ["en", "nl"];

    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api");

        // ---------------------------------------------------------------
        // First-run setup
        // ---------------------------------------------------------------
        api.MapGet("/setup/status", async (MarqueeDb db) =>
            Results.Ok(new { needsSetup = !await db.Users.AnyAsync() }));

        api.MapPost("/setup", async (SetupRequest req, MarqueeDb db, HttpContext http) =>
        {
            // Once any user exists this returns 409, so the setup route can create only the very
            // first account, which becomes Admin.
            if (await db.Users.AnyAsync()) return Results.Conflict(new { error = "already_set_up" });

            var valid = ValidateNew(req.Username, req.Password);
            if (valid is not null) return Results.BadRequest(new { error = valid });

            // The user and its main profile are added before a single SaveChangesAsync, so both
            // are written in one save.
            var user = NewUser(req.Username, req.Password, req.Email, UserRole.Admin, req.Language);
            var profile = AuthHelpers.NewMainProfile(user);
            db.Users.Add(user);
            db.Profiles.Add(profile);
            await db.SaveChangesAsync();

            await SignIn(http, user, profile, remember: true);
            return Results.Ok(await MeAsync(db, user, profile));
        }).RequireRateLimiting("auth");

        // ---------------------------------------------------------------
        // Auth
        // ---------------------------------------------------------------
        api.MapPost("/auth/login", async (LoginRequest req, MarqueeDb db, HttpContext http, Settings.SettingsService settings) =>
        {
            // The lockout check runs before any user lookup, so a locked request returns without
            // hashing or being logged here.
            if (await SecurityGuard.LockedMinutesAsync(db, settings, http, req.Username) is { } mins) return SecurityGuard.LockedResult(mins);
            // A null username becomes "" so Normalize and the query always get a string.
            var normalized = AuthHelpers.Normalize(req.Username ?? "");
            var user = await db.Users.FirstOrDefaultAsync(u => u.NormalizedUsername == normalized);
            if (user is null)
            {
                // Burn the same amount of time as a real check so timing doesn't reveal usernames.
                AuthHelpers.Hasher.VerifyHashedPassword(new User { Username = "x" }, DummyHash, req.Password ?? "");
                // An unknown username gets the same log reason, error code and 401 as a wrong
                // password.
                await LoginLog.FailedAsync(db, http, req.Username, "invalid_credentials", "web", LoginLog.Browser(http), null);
                return Results.Json(new { error = "invalid_credentials" }, statusCode: 401);
            }

            // An account with no stored hash counts as a failed check without calling the hasher.
            var result = string.IsNullOrEmpty(user.PasswordHash)
                ? PasswordVerificationResult.Failed
                : AuthHelpers.Hasher.VerifyHashedPassword(user, user.PasswordHash, req.Password ?? "");
            if (result == PasswordVerificationResult.Failed)
            {
                await LoginLog.FailedAsync(db, http, req.Username, "invalid_credentials", "web", LoginLog.Browser(http), null);
                return Results.Json(new { error = "invalid_credentials" }, statusCode: 401);
            }
            // The disabled check comes only after the password matched. A disabled account with a
            // wrong password still gets 401, and only a correct password reveals the 403.
            if (user.Disabled)
            {
                await LoginLog.FailedAsync(db, http, req.Username, "account_disabled", "web", LoginLog.Browser(http), null);
                return Results.Json(new { error = "account_disabled" }, statusCode: 403);
            }

            // The password is correct but the stored hash is in an older format, so it is rehashed
            // from the supplied password. The new hash is saved together with LastLoginAtUtc
            // below.
            if (result == PasswordVerificationResult.SuccessRehashNeeded)
                user.PasswordHash = AuthHelpers.Hasher.HashPassword(user, req.Password);

            user.LastLoginAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            await LoginLog.SucceededAsync(db, http, user, "web", LoginLog.Browser(http), null);

            // Login always lands on the main profile, whatever profile an earlier session used.
            var main = await AuthHelpers.MainProfileAsync(db, user);
            await SignIn(http, user, main, req.Remember);
            return Results.Ok(await MeAsync(db, user, main));
        }).RequireRateLimiting("auth");

        // Not behind authorization, so logging out without a cookie still returns 204.
        api.MapPost("/auth/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.NoContent();
        });

        // Every route in this group requires an authenticated principal. The "" route below
        // answers at /api/auth/me itself.
        var authed = api.MapGroup("/auth/me").RequireAuthorization();

        authed.MapGet("", async (HttpContext http, MarqueeDb db) =>
        {
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == AuthHelpers.UserId(http.User));
            // The cookie can outlive its account. A user row that no longer exists yields 401
            // rather than an exception.
            if (user is null) return Results.Unauthorized();
            var profile = await CurrentProfileAsync(db, http, user);
            return Results.Ok(await MeAsync(db, user, profile));
        });

        // Partial update where null fields are left unchanged. The language and theme checks may
        // return 400 after earlier fields were set on tracked entities, but SaveChangesAsync is
        // never reached, so nothing from the request is stored.
        authed.MapPut("/preferences", async (PreferencesRequest req, HttpContext http, MarqueeDb db) =>
        {
            var user = await db.Users.FirstAsync(u => u.Id == AuthHelpers.UserId(http.User));
            var p = await CurrentProfileAsync(db, http, user);

            if (req.UiLanguage is not null)
            {
                if (!UiLanguages.Contains(req.UiLanguage)) return Results.BadRequest(new { error = "unsupported_language" });
                p.UiLanguage = req.UiLanguage;
                // Only the main profile's language is mirrored onto the user record.
                if (p.IsMain) user.UiLanguage = req.UiLanguage;
            }
            if (req.Theme is not null)
            {
                // Both "" and "default" clear the theme to null. Any other value must be a known
                // theme.
                if (req.Theme is "" or "default")
                    p.Theme = null;
                else if (Themes.IsKnown(req.Theme))
                    p.Theme = req.Theme;
                else return Results.BadRequest(new { error = "unknown_theme" });
            }
            // CleanLanguage never rejects input. A malformed code is stored as "original" instead
            // of producing a 400.
            if (req.PreferredAudioLanguage is not null) p.PreferredAudioLanguage = CleanLanguage(req.PreferredAudioLanguage);
            if (req.FallbackAudioLanguage is not null) p.FallbackAudioLanguage = CleanLanguage(req.FallbackAudioLanguage);
            if (req.PreferredSubtitleLanguage is not null) p.PreferredSubtitleLanguage = CleanLanguage(req.PreferredSubtitleLanguage);
            // An exact "none" is stored as given; any other value goes through CleanLanguage.
            if (req.FallbackSubtitleLanguage is not null)
                p.FallbackSubtitleLanguage = req.FallbackSubtitleLanguage == "none" ? "none" : CleanLanguage(req.FallbackSubtitleLanguage);
            // Nullable toggles are applied only when the client sent them, so an omitted false
            // never overwrites a stored true.
            if (req.SubtitleMode is { } sm) p.SubtitleMode = sm;
            if (req.AskAudioLanguage is { } ask) p.AskAudioLanguage = ask;
            if (req.AutoplayNext is { } an) p.AutoplayNext = an;
            if (req.AutoSkipIntro is { } asi) p.AutoSkipIntro = asi;
            if (req.NotifyInApp is { } ni) p.NotifyInApp = ni;
            if (req.NotifyEmail is { } ne) p.NotifyEmail = ne;

            await db.SaveChangesAsync();
            return Results.Ok(await MeAsync(db, user, p));
        });

        authed.MapPost("/password", async (ChangePasswordRequest req, HttpContext http, MarqueeDb db) =>
        {
            // FirstAsync throws when the user row is gone, unlike the 401 returned by GET
            // /auth/me.
            var user = await db.Users.FirstAsync(u => u.Id == AuthHelpers.UserId(http.User));
            if (AuthHelpers.Hasher.VerifyHashedPassword(user, user.PasswordHash, req.CurrentPassword ?? "") == PasswordVerificationResult.Failed)
                return Results.BadRequest(new { error = "invalid_current_password" });

            // The new password is validated only after the current one matched.
            if (AuthHelpers.ValidatePassword(req.NewPassword) is { } err) return Results.BadRequest(new { error = err });

            user.PasswordHash = AuthHelpers.Hasher.HashPassword(user, req.NewPassword);
            // The stamp is rotated in the same save as the new hash, before this session is
            // re-issued below.
            user.SecurityStamp = Guid.NewGuid().ToString("N");
            await db.SaveChangesAsync();
            // Keep this session alive; others are invalidated via the stamp.
            var profile = await CurrentProfileAsync(db, http, user);
            // Re-issued as persistent regardless of how the session was first created. For a
            // device principal, SignIn only rebinds the device's profile.
            await SignIn(http, user, profile, remember: true);
            return Results.NoContent();
        });

        // ---------------------------------------------------------------
        // Invites
        // ---------------------------------------------------------------
        api.MapPost("/invites/{token}/accept", async (string token, AcceptInviteRequest req, MarqueeDb db, HttpContext http) =>
        {
            // Unknown, used and expired tokens all give the same 404 invite_invalid.
            if (await FindValidInvite(db, token) is not { } invite)
                return Results.NotFound(new { error = "invite_invalid" });

            if (ValidateNew(req.Username, req.Password) is { } err) return Results.BadRequest(new { error = err });

            var normalized = AuthHelpers.Normalize(req.Username);
            // When the invite targets an existing account, that account's own row is excluded, so
            // it may keep its current username.
            if (await db.Users.AnyAsync(u => u.NormalizedUsername == normalized && u.Id != invite.UserId))
                return Results.Conflict(new { error = "username_taken" });

            if (invite.UserId is { } importedId)
            {
                // Existing imported account — claim it.
                var imported = await db.Users.FirstOrDefaultAsync(u => u.Id == importedId);
                // The targeted account was removed after the invite was created.
                if (imported is null) return Results.NotFound(new { error = "invite_invalid" });
                imported.Username = req.Username.Trim();
                imported.NormalizedUsername = normalized;
                imported.PasswordHash = AuthHelpers.Hasher.HashPassword(imported, req.Password);
                imported.SecurityStamp = Guid.NewGuid().ToString("N");
                // An unsupported language is ignored, leaving the account's current language.
                if (req.Language is not null && UiLanguages.Contains(req.Language)) imported.UiLanguage = req.Language;

                var main = await AuthHelpers.MainProfileAsync(db, imported);
                // The main profile is renamed to the new username only if it is the profile whose
                // Id equals the user's Id, the one MeAsync lists first.
                if (main.Name != imported.Username && main.Id == imported.Id)
                    main.Name = imported.Username;

                // The invite is marked used in the same save as the account changes, so a second
                // accept gets 404 from FindValidInvite.
                invite.UsedAtUtc = DateTime.UtcNow;
                invite.UsedById = imported.Id;
                await db.SaveChangesAsync();

                await SignIn(http, imported, main, remember: true);
                return Results.Ok(await MeAsync(db, imported, main));
            }

            // Email and role come from the invite, not the request. The group ids are copied into
            // a new list.
            var user = NewUser(req.Username, req.Password, invite.Email, invite.Role, req.Language);
            user.GroupIds = invite.GroupIds.ToList();
            var profile = AuthHelpers.NewMainProfile(user);
            db.Users.Add(user);
            db.Profiles.Add(profile);
            invite.UsedAtUtc = DateTime.UtcNow;
            // user.Id is read before SaveChangesAsync, so this records the Id the User already
            // holds at this point.
            invite.UsedById = user.Id;
            await db.SaveChangesAsync();

            await SignIn(http, user, profile, remember: true);
            return Results.Ok(await MeAsync(db, user, profile));
        }).RequireRateLimiting("auth");
    }

    /// <summary>
    /// Only the token's hash is stored and matched. An invite is valid while UsedAtUtc is null and
    /// the expiry is not yet past; an expiry equal to now still counts.
    /// </summary>
    internal static async Task<Invite?> FindValidInvite(MarqueeDb db, string token)
    {
        var hash = AuthHelpers.HashToken(token);
        var invite = await db.Invites.FirstOrDefaultAsync(i => i.TokenHash == hash);
        return invite is { UsedAtUtc: null } && invite.ExpiresAtUtc >= DateTime.UtcNow ? invite : null;
    }

    /// <summary>
    /// The username is checked first, and the password rules run only when it passes, so at most
    /// one error code comes back. Null means both are valid.
    /// </summary>
    private static string? ValidateNew(string username, string password) =>
        AuthHelpers.IsValidUsername(username) ? AuthHelpers.ValidatePassword(password) : "invalid_username";

    /// <summary>
    /// The display username is trimmed, a blank email becomes null, and an unsupported language
    /// falls back to "en". The hash is computed after construction because the hasher takes the
    /// user instance.
    /// </summary>
    private static User NewUser(string username, string password, string? email, UserRole role, string? language)
    {
        var user = new User
        {
            Username = username.Trim(),
            NormalizedUsername = AuthHelpers.Normalize(username),
            Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            Role = role,
            UiLanguage = language is not null && UiLanguages.Contains(language) ? language : "en",
        };
        user.PasswordHash = AuthHelpers.Hasher.HashPassword(user, password);
        return user;
    }

    internal static string CleanLanguage(string value)
    {
        var l = value.Trim().ToLowerInvariant();
        // Trimmed and lowercased, then kept only if it has 1–16 characters, all letters or
        // hyphens. For example " EN-us " becomes "en-us", while "en_US" and "" both become
        // "original".
        return l.Length is > 0 and <= 16 && l.All(c => char.IsLetter(c) || c == '-') ? l : "original";
    }

    internal static async Task SignIn(HttpContext http, User user, Profile profile, bool remember)
    {
        // A principal carrying a device id is a device session. Only that device's ProfileId is
        // switched, limited to rows owned by this user, and no cookie is issued, so remember and
        // SignInDays are unused. ExecuteUpdateAsync writes straight to the database, outside the
        // change tracker.
        if (DevicePrincipalExtensions.DeviceId(http.User) is { } deviceId)
        {
            var db = http.RequestServices.GetRequiredService<MarqueeDb>();
            await db.Devices.Where(d => d.Id == deviceId && d.UserId == user.Id)
                .ExecuteUpdateAsync(d => d.SetProperty(x => x.ProfileId, profile.Id));
            return;
        }

        // Group access is resolved now and passed into the principal built for the cookie.
        var access = await GroupAccess.ForUserAsync(http.RequestServices.GetRequiredService<MarqueeDb>(), user);
        var sec = await http.RequestServices.GetRequiredService<Settings.SettingsService>().GetAsync<SecuritySettings>();
        var days = sec.SignInDays;
        // The ticket expires SignInDays after issue, so with 30 it ends 30 days from now. With
        // IsPersistent false the browser keeps the cookie only for the session, but the ticket
        // expiry still applies.
        await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, AuthHelpers.CreatePrincipal(user, profile, access),
            new AuthenticationProperties
            {
                IsPersistent = remember,
                AllowRefresh = true,
                IssuedUtc = DateTimeOffset.UtcNow,
                ExpiresUtc = DateTimeOffset.UtcNow.AddDays(days),
            });
    }

    // The main profile is the fallback when the cookie predates profiles (or the profile is gone).
    internal static async Task<Profile> CurrentProfileAsync(MarqueeDb db, HttpContext http, User user)
    {
        var profileId = AuthHelpers.ProfileId(http.User);
        // The UserId filter means a profile id belonging to another user is never resolved.
        var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == profileId && p.UserId == user.Id);
        return profile ?? await AuthHelpers.MainProfileAsync(db, user);
    }

    /// <summary>
    /// Kids profiles and age-capped profiles cannot manage profiles.
    /// </summary>
    internal static bool CanManageProfiles(Profile p) => !p.IsKids && p.MaxAge is null;

    /// <summary>
    /// Exposes only whether a PIN is set, never the PinHash itself.
    /// </summary>
    internal static object ProfileSummary(Profile p) =>
        new { p.Id, p.Name, p.Avatar, isKids = p.IsKids, maxAge = p.MaxAge, locked = p.PinHash is not null, isMain = p.IsMain, hasScreenTime = p.HasScreenTime };

    internal static async Task<object> MeAsync(MarqueeDb db, User u, Profile p)
    {
        // The profile whose Id equals the user's Id sorts first, since false orders before true.
        // The rest follow by SortOrder, then creation time.
        var profiles = await db.Profiles.AsNoTracking()
            .Where(x => x.UserId == u.Id)
            .OrderBy(x => x.Id != u.Id).ThenBy(x => x.SortOrder).ThenBy(x => x.CreatedAtUtc)
            .ToListAsync();
        var access = await GroupAccess.ForUserAsync(db, u);
        return new
        {
            id = u.Id,
            username = u.Username,
            email = u.Email,
            // Kids profiles never see the admin UI.
            role = p.IsKids ? UserRole.User : u.Role,
            realRole = u.Role,
            uiLanguage = p.UiLanguage,
            theme = p.Theme,
            preferredAudioLanguage = p.PreferredAudioLanguage,
            fallbackAudioLanguage = p.FallbackAudioLanguage,
            preferredSubtitleLanguage = p.PreferredSubtitleLanguage,
            fallbackSubtitleLanguage = p.FallbackSubtitleLanguage,
            subtitleMode = p.SubtitleMode,
            askAudioLanguage = p.AskAudioLanguage,
            autoplayNext = p.AutoplayNext,
            autoSkipIntro = p.AutoSkipIntro,
            notifyInApp = p.NotifyInApp,
            notifyEmail = p.NotifyEmail,
            emailVerified = !string.IsNullOrWhiteSpace(u.Email),
            createdAtUtc = u.CreatedAtUtc,
            profile = ProfileSummary(p),
            profiles = profiles.Select(ProfileSummary),
            canManageProfiles = CanManageProfiles(p),
            maxProfiles = Math.Min(access.MaxProfiles, GroupAccess.ProfileLimit),
            liveTv = access.LiveTv && GroupAccess.StricterAge(p.MaxAge, access.MaxAge) is null,
        };
    }

    /// <summary>
    /// Hash of a random GUID, computed once when the type initializes. It exists only so
    /// unknown-username logins spend the same verification time.
    /// </summary>
    private static readonly string DummyHash = AuthHelpers.Hasher.HashPassword(new User { Username = "x" }, Guid.NewGuid().ToString());
    public sealed record SetupRequest(string Username, string Password, string? Email, string? Language);
    /// <summary>
    /// Remember defaults to true when the client omits it, giving a persistent cookie.
    /// </summary>
    public sealed record LoginRequest(string Username, string Password, bool Remember = true);
    public sealed record AcceptInviteRequest(string Username, string Password, string? Language);
    public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
    /// <summary>
    /// Every field is optional, and null means leave the stored value unchanged.
    /// </summary>
    public sealed record PreferencesRequest(
        string? UiLanguage, string? PreferredAudioLanguage, string? FallbackAudioLanguage,
        string? PreferredSubtitleLanguage, string? FallbackSubtitleLanguage, SubtitleMode? SubtitleMode,
        bool? AskAudioLanguage = null, bool? AutoplayNext = null, bool? AutoSkipIntro = null,
        string? Theme = null, bool? NotifyInApp = null, bool? NotifyEmail = null);
}
