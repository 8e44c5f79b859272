/*
 * Maps the family-plan profile endpoints onto a route group: list, create, update, delete, set or
 * clear a PIN, and switch. Every handler except the list first calls LoadAsync to get the account
 * and the caller's current profile. Create, update, delete and PIN changes then check
 * CanManageProfiles. Create and update share Validate and Apply. Switch checks a PIN when one is
 * needed, using a per-profile attempt counter, and then re-issues the auth cookie for the target
 * profile.
 */
using System.Linq;
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Profiles;

/// <summary>Endpoints de perfis do plano família. Criar/editar/apagar perfis e definir/limpar o PIN
/// só para quem pode gerir perfis. "Entrar num perfil" cá significa mudar o cookie de autenticação
/// (<see cref="AuthEndpoints.SignIn"/>); a troca dispensa o PIN quando o alvo não tem PIN ou é o próprio perfil.</summary>
public static class ProfileEndpoints
{
    /// <summary>
    /// MaxProfiles is a hard cap that is combined with the group's limit when creating a profile.
    /// Avatars is the exclusive upper bound of the avatar index, so valid values are 0 to 7.
    /// </summary>
    public const int MaxProfiles = 8, Avatars = 8;
    public sealed record ProfileRequest(string Name, int Avatar, bool IsKids, int? MaxAge);
    /// <summary>
    /// A null or empty Pin clears the profile's PIN rather than being rejected.
    /// </summary>
    public sealed record PinRequest(string? Pin);
    public sealed record SwitchRequest(string? Pin);

    public static void MapProfileEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/profiles", async (ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            // Assumes the endpoint only runs for an authenticated principal that carries a user
            // id; the null-forgiving Value access throws otherwise.
            var userId = AuthHelpers.UserId(principal)!.Value;
            // Ordering by p.Id != userId puts false before true, so a profile whose Id equals the
            // user's Id is listed first. The rest follow by SortOrder, then by creation time.
            var all = await db.Profiles.AsNoTracking()
                .Where(p => p.UserId == userId)
                .OrderBy(p => p.Id != userId).ThenBy(p => p.SortOrder).ThenBy(p => p.CreatedAtUtc).ToListAsync(ct);
            var user = await db.Users.AsNoTracking().FirstAsync(u => u.Id == userId, ct);
            var current = AuthHelpers.ProfileId(principal);
            var access = await GroupAccess.ForUserAsync(db, user, ct);
            // maxProfiles here is the group's raw limit, not the value clamped by the MaxProfiles
            // constant.
            return Results.Ok(new { current, maxProfiles = access.MaxProfiles, ages = ContentRatings.ProfileAges,
                profiles = all.Select(AuthEndpoints.ProfileSummary) });
        });

        api.MapPost("/profiles", async (ProfileRequest req, HttpContext http, MarqueeDb db, CancellationToken ct) =>
        {
            var (user, current) = await LoadAsync(db, http, ct);
            // The permission check runs before counting, so a caller who cannot manage profiles
            // gets 403 even when the account is already full.
            if (!AuthEndpoints.CanManageProfiles(current))
                return Results.Json(new { message = "not_allowed" }, statusCode: 403);
            var access = await GroupAccess.ForUserAsync(db, user, ct);
            int maxProfiles = access.MaxProfiles;
            int count = await db.Profiles.CountAsync(p => p.UserId == user.Id, ct);
            // The effective limit is the smaller of the two caps. A group allowing 5 gives 5; a
            // group allowing 12 is clamped to 8.
            if (count >= Math.Min(maxProfiles, MaxProfiles))
                return Results.BadRequest(new { message = "too_many_profiles", max = maxProfiles });
            if (Validate(req) is { } profileError) return Results.BadRequest(new { message = profileError });

            // The int? cast makes MaxAsync return null on an empty set instead of throwing. The
            // new profile gets max+1, or 1 when none exist.
            var maxSort = await db.Profiles.Where(p => p.UserId == user.Id).MaxAsync(p => (int?)p.SortOrder, ct);
            var profile = new Profile
            {
                UserId = user.Id,
                Name = req.Name.Trim(),
                SortOrder = (maxSort ?? 0) + 1,
            };
            // A new profile inherits the language and subtitle settings of the caller's current
            // profile; Apply then sets the name, avatar, kids flag and age.
            profile.UiLanguage = current.UiLanguage;
            profile.PreferredAudioLanguage = current.PreferredAudioLanguage;
            profile.FallbackAudioLanguage = current.FallbackAudioLanguage;
            profile.PreferredSubtitleLanguage = current.PreferredSubtitleLanguage;
            profile.FallbackSubtitleLanguage = current.FallbackSubtitleLanguage;
            profile.SubtitleMode = current.SubtitleMode;
            Apply(profile, req);
            db.Profiles.Add(profile);
            await db.SaveChangesAsync(ct);
            return Results.Ok(AuthEndpoints.ProfileSummary(profile));
        });

        api.MapPut("/profiles/{id:guid}", async (Guid id, ProfileRequest req, HttpContext http, MarqueeDb db, CancellationToken ct) =>
        {
            var (user, current) = await LoadAsync(db, http, ct);
            // The lookup is filtered by owner, so another account's profile id yields 404. The
            // lookup runs before the permission check.
            var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, ct);
            if (profile is null) return Results.NotFound();
            if (!AuthEndpoints.CanManageProfiles(current)) return Results.Json(new { message = "not_allowed" }, statusCode: 403);
            if (Validate(req) is { } profileError) return Results.BadRequest(new { message = profileError });
            // The main profile can be renamed or given a new avatar, but it can never become a
            // kids or age-limited profile.
            if (profile.IsMain && (req.IsKids || req.MaxAge is not null))
                return Results.BadRequest(new { message = "main_profile_unrestricted" });
            Apply(profile, req);
            await db.SaveChangesAsync(ct);
            return Results.Ok(AuthEndpoints.ProfileSummary(profile));
        });

        api.MapDelete("/profiles/{id:guid}", async (Guid id, HttpContext http, MarqueeDb db, CancellationToken ct) =>
        {
            var (user, current) = await LoadAsync(db, http, ct);
            var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, ct);
            if (profile is null) return Results.NotFound();
            // The main profile is never deletable, even by a manager.
            if (!AuthEndpoints.CanManageProfiles(current) || profile.IsMain) return Results.Json(new { message = "not_allowed" }, statusCode: 403);
            // Apagar o perfil leva todo o estado dele no caminho.
            await db.Progress.Where(p => p.ProfileId == id).ExecuteDeleteAsync(ct);
            await db.WatchlistItems.Where(w => w.ProfileId == id).ExecuteDeleteAsync(ct);
            await db.Watchlists.Where(w => w.ProfileId == id).ExecuteDeleteAsync(ct);
            await db.Follows.Where(f => f.ProfileId == id).ExecuteDeleteAsync(ct);
            await db.Notifications.Where(n => n.ProfileId == id).ExecuteDeleteAsync(ct);
            await db.HomeLayouts.Where(l => l.ProfileId == id).ExecuteDeleteAsync(ct);
            db.Profiles.Remove(profile);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        api.MapPut("/profiles/{id:guid}/pin", async (Guid id, PinRequest req, HttpContext http, MarqueeDb db, CancellationToken ct) =>
        {
            var (user, current) = await LoadAsync(db, http, ct);
            var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, ct);
            if (profile is null) return Results.NotFound();
            if (!AuthEndpoints.CanManageProfiles(current)) return Results.Json(new { message = "not_allowed" }, statusCode: 403);
            // An empty string is treated the same as null here.
            if (string.IsNullOrEmpty(req.Pin)) profile.PinHash = null;          // sem PIN → entra-se sem nada
            else
            {
                // The format check only applies when a PIN is supplied.
                if (!AuthHelpers.IsValidPin(req.Pin)) return Results.BadRequest(new { message = "invalid_pin" });
                // The hash takes the profile as input, so the same PIN stored on two profiles can
                // hash differently.
                profile.PinHash = AuthHelpers.HashPin(profile, req.Pin);
            }
            await db.SaveChangesAsync(ct);
            return Results.Ok(AuthEndpoints.ProfileSummary(profile));
        });

        api.MapPost("/profiles/{id:guid}/switch", async (Guid id, SwitchRequest req, HttpContext http, MarqueeDb db, CancellationToken ct) =>
        {
            var (user, current) = await LoadAsync(db, http, ct);
            var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id && p.UserId == user.Id, ct);
            if (profile is null) return Results.NotFound();
            // Mudar para outro perfil protegido por PIN pede o PIN; os sem PIN mudam sem diálogo
            // e o próprio perfil nunca o pede.
            if (profile.Id != current!.Id && profile.PinHash is not null)
            {
                // The attempt counter is keyed by the target profile, with its id in N format (32
                // hex digits, no dashes).
                var pinKey = $"profile:{profile.Id:N}";
                // While a wait is pending, the request is refused before the PIN is verified at
                // all.
                var wait = PinAttempts.RetryAfter(pinKey);
                if (wait > 0) return PinAttempts.TooMany(wait);
                if (!AuthHelpers.VerifyPin(profile, req.Pin))
                {
                    // Each wrong PIN is recorded against the target profile; only a successful
                    // verification clears the counter.
                    PinAttempts.Failed(pinKey);
                    return Results.Json(new { message = "invalid_pin" }, statusCode: 403);
                }
                PinAttempts.Clear(pinKey);
            }
            // Reads the current cookie only to carry over its IsPersistent flag. When there are no
            // properties, the new cookie defaults to persistent.
            var existingAuth = await http.AuthenticateAsync();
            await AuthEndpoints.SignIn(http, user, profile, existingAuth.Properties?.IsPersistent ?? true);
            // The response is the session view for the newly selected profile.
            return Results.Ok(await AuthEndpoints.MeAsync(db, user, profile));
        }).RequireRateLimiting("auth");         // brute-force do PIN de perfil
    }

    /// <summary>
    /// FirstAsync throws if the user id from the cookie has no matching user row. The current
    /// profile is resolved from the request and that user.
    /// </summary>
    private static async Task<(User user, Profile current)> LoadAsync(MarqueeDb db, HttpContext http, CancellationToken ct)
    {
        var user = await db.Users.FirstAsync(u => u.Id == AuthHelpers.UserId(http.User), ct);
        return (user, await AuthEndpoints.CurrentProfileAsync(db, http, user));
    }

    private static string? Validate(ProfileRequest req)
    {
        // A null name counts as empty, and length is measured after trimming. "  Ana  " gives 3
        // and passes; "   " gives 0 and fails.
        if ((req.Name?.Trim() ?? "") is var name && (name.Length < 1 || name.Length > 40)) return "invalid_profile_name";
        if (req.Avatar < 0 || req.Avatar >= Avatars) return "invalid_avatar";
        // MaxAge must be one of ContentRatings.ProfileAges; null means no age limit.
        if (req.MaxAge is not null && !ContentRatings.ProfileAges.Contains(req.MaxAge.Value)) return "invalid_age";
        if (req.IsKids && req.MaxAge is null) return "kids_need_age";   // perfil kids sem limite = o perfil principal
        return null;
    }

    private static void Apply(Profile p, ProfileRequest req)
    {
        // Relies on Validate having run, so Name is not null. SortOrder and the language settings
        // are left untouched.
        p.Name = req.Name.Trim();
        p.Avatar = req.Avatar;
        p.IsKids = req.IsKids;
        p.MaxAge = req.MaxAge;
    }
}
