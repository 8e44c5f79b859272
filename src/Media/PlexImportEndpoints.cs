/*
 * Admin HTTP endpoints under /plex store a Plex server address and token, sign in through a PIN,
 * list Plex accounts next to Marquee profiles, and import each account into a chosen profile or a
 * new user. Each endpoint that calls Plex first builds a client with ClientAsync, which reads
 * PlexImportSettings and the "plex.token" secret. The token is kept only as a secret and is never
 * sent back to the caller. The PIN flow has two steps: POST /pin saves settings so the ClientId
 * tied to the PIN persists, and the caller then polls GET /pin/{id} until a token is stored. In an
 * import, a PlexException raised for one mapping becomes that mapping's result row, while one
 * raised outside that loop becomes a 400 response.
 */
using System.Net.Http.Json;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Settings;
using Marquee.Server.Users;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Endpointy Plex: połączenie (adres serwera i token), logowanie PIN-em, lista kont oraz import według
/// macierzy dopasowania (konta Plex ⇄ profile Marquee), także z DryRun.
/// </summary>
public static class PlexImportEndpoints
{
    /// <summary>
    /// Returns the client, the settings it was built from, and the stored token, which may be null
    /// or blank. The client is bound to settings.ClientId, so a caller that needs that id to
    /// outlive the request must save the settings.
    /// </summary>
    private static async Task<(PlexClient Client, PlexImportSettings Settings, string? Token)> ClientAsync(
        SettingsService s, IHttpClientFactory factory, CancellationToken ct)
    {
        var settings = await s.GetAsync<PlexImportSettings>(ct);
        return (new PlexClient(factory.CreateClient("plex"), settings.ClientId), settings,
            await s.GetSecretAsync("plex.token", ct));
    }

    /// <summary>
    /// Turns a Plex failure into a 400 response whose error is the exception Code with "plex_" in
    /// front. For example, a Code of x gives "plex_x", and the exception message goes in detail.
    /// </summary>
    private static IResult Problem(PlexException ex) =>
        Results.BadRequest(new { error = "plex_" + ex.Code, detail = ex.Message });

    public sealed record PlexConnectionRequest(string ServerUrl, string Token);

    /// <summary>Rejestruje endpointy Plex w grupie admina.</summary>
    public static void MapPlexImportEndpoints(this RouteGroupBuilder admin)
    {
        var plex = admin.MapGroup("/plex");

        // Stan połączenia — BEZ sekretu: jaki serwer i czy token jest zapisany.
        plex.MapGet("", async (SettingsService s, CancellationToken ct) =>
        {
            var settings = await s.GetAsync<PlexImportSettings>(ct);
            await s.SaveAsync(settings, ct);   // utrwal ClientId, gdyby go jeszcze nie miało
            return Results.Ok(new
            {
                server = settings.ServerUrl,
                connected = await s.HasSecretAsync("plex.token", ct),
            });
        });

        // Podłączenie ręcznie podanym tokenem: adres serwera (jeśli podany) i token zapamiętane. Token wyłącznie
        // jako sekret.
        plex.MapPut("", async (PlexConnectionRequest req, SettingsService s, CancellationToken ct) =>
        {
            var settings = await s.GetAsync<PlexImportSettings>(ct);
            if (req.ServerUrl is not null)
            {
                // The URL is trimmed and then must parse as absolute with an http or https scheme.
                // If it fails, nothing is saved, not even the token.
                if (!Uri.TryCreate(req.ServerUrl.Trim(), UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("http" or "https"))
                    return Results.BadRequest(new { error = "plex_invalid_url" });
                // Only the scheme, host and port are kept, so any path, query or fragment the
                // admin pasted is dropped.
                settings.ServerUrl = uri.GetLeftPart(UriPartial.Authority);
            }
            await s.SaveAsync(settings, ct);
            // Settings are saved before the token. A null Token is passed on as null after the
            // null-conditional Trim.
            await s.SetSecretAsync("plex.token", req.Token?.Trim(), ct);
            return Results.NoContent();
        });

        // Rozłączenie: tylko token Plex.
        plex.MapDelete("", async (SettingsService s, CancellationToken ct) =>
        {
            // Writes an empty token instead of removing settings, so the server address and
            // ClientId stay. /accounts and /import treat a blank token as no token.
            await s.SetSecretAsync("plex.token", "", ct);
            return Results.NoContent();
        });

        // Start PIN-u (plex.tv/link): { id, authUrl }; klient otwiera kartę i odpytuje /pin/{id}.
        plex.MapPost("/pin", async (SettingsService s, IHttpClientFactory factory, CancellationToken ct) =>
        {
            var (client, settings, _) = await ClientAsync(s, factory, ct);
            await s.SaveAsync(settings, ct);   // PIN jest powiązany z ClientId — utrwal
            try
            {
                var pin = await client.CreatePinAsync(ct);
                return Results.Ok(new { id = pin.Id, authUrl = pin.AuthUrl });
            }
            catch (PlexException ex) { return Problem(ex); }
        });

        // Odpytanie PIN-u: gdy zalogowany, token wchodzi do sekretów.
        plex.MapGet("/pin/{id:long}", async (long id, SettingsService s, IHttpClientFactory factory, CancellationToken ct) =>
        {
            var (client, _, _) = await ClientAsync(s, factory, ct);
            try
            {
                var token = await client.CheckPinAsync(id, ct);
                // A null result means the PIN is not yet approved. The response is still 200, so
                // the caller keeps polling.
                if (token is null) return Results.Ok(new { authorized = false });
                await s.SetSecretAsync("plex.token", token, ct);
                return Results.Ok(new { authorized = true });
            }
            catch (PlexException ex) { return Problem(ex); }
        });

        // Konta Plex (z właścicielem), już zaimportowani użytkownicy oraz profile.
        plex.MapGet("/accounts", async (SettingsService s, IHttpClientFactory factory, MarqueeDb db,
            CancellationToken ct) =>
        {
            var (client, settings, token) = await ClientAsync(s, factory, ct);
            // Fails before any call to Plex when no usable token is stored.
            if (string.IsNullOrWhiteSpace(token)) return Results.BadRequest(new { error = "plex_no_token" });
            try
            {
                var accounts = await client.AccountsAsync(settings.ServerUrl, token, ct);
                // Maps user id to username so each profile can be labelled with its owner. A
                // profile whose user is missing gets an empty label.
                var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Username, ct);
                // Maps the Plex account id to the Marquee user created from it, so the UI can mark
                // accounts already imported. Two users with the same ImportedId would make
                // ToDictionaryAsync throw.
                var imported = await db.Users.AsNoTracking().Where(u => u.ImportedFrom == "plex")
                    .ToDictionaryAsync(u => u.ImportedId!, u => u.Id, ct);
                // This order is only an input. The output is sorted again by owner name and then
                // profile name, and ties keep the SortOrder and CreatedAtUtc order.
                var profiles = await db.Profiles.AsNoTracking().OrderBy(p => p.SortOrder).ThenBy(p => p.CreatedAtUtc)
                    .ToListAsync(ct);
                return Results.Ok(new
                {
                    accounts = accounts.Select(a => new
                    {
                        id = a.Id, name = a.Name, kind = a.Kind, hasToken = a.Token is not null, note = a.Note,
                        email = a.Email,
                        imported = imported.TryGetValue(a.Id, out var u) ? (Guid?)u : null,
                    }),
                    profiles = profiles.Select(p => new
                    {
                        id = p.Id,
                        name = p.Name,
                        user = users.GetValueOrDefault(p.UserId) ?? "",
                        isKids = p.IsKids,
                    }).OrderBy(p => p.user).ThenBy(p => p.name),
                });
            }
            catch (PlexException ex) { return Problem(ex); }
        });

        // Import: macierz dopasowania, maks. 50 mapowań na raz.
        plex.MapPost("/import", async (PlexImportRequest req, SettingsService s, IHttpClientFactory factory,
            PlexImporter importer, MarqueeDb db, CancellationToken ct) =>
        {
            var (client, settings, token) = await ClientAsync(s, factory, ct);
            if (string.IsNullOrWhiteSpace(token)) return Results.BadRequest(new { error = "plex_no_token" });
            // Collects the requested profile ids and keeps the ones that exist. A mapping with an
            // unknown profile and no CreateAccount is then dropped without a result row.
            var mapped = req.Mappings.Where(m => m.ProfileId is not null)
                .Select(m => m.ProfileId!.Value).ToList();
            var known = await db.Profiles.AsNoTracking().Where(p => mapped.Contains(p.Id)).Select(p => p.Id)
                .ToListAsync(ct);
            // Język nowo zakładanych kont to domyślny język z ustawień.
            var defaultLanguage = (await s.GetAsync<GeneralSettings>(ct)).DefaultLanguage;
            try
            {
                var accounts = await client.AccountsAsync(settings.ServerUrl, token, ct);
                var results = new List<PlexImportResult>();
                // The limit applies after filtering. For example, with 60 mappings of which 5 name
                // unknown profiles, the first 50 of the remaining 55 are processed and the last 5
                // are ignored.
                foreach (var m in req.Mappings.Where(m => m.CreateAccount || m.ProfileId is { } pid && known.Contains(pid)).Take(50))
                {
                    // A mapping whose account id is not on the server produces no result row.
                    var account = accounts.FirstOrDefault(a => a.Id == m.AccountId);
                    if (account is null) continue;
                    try
                    {
                        // With CreateAccount set, the requested ProfileId is replaced by the id of
                        // the user found or created below.
                        var profileId = m.ProfileId ?? Guid.Empty;
                        if (m.CreateAccount)
                        {
                            // Dryrun nie tworzy konta: istniejący użytkownik albo Guid.Empty.
                            var existing = await db.Users.AsNoTracking()
                                .FirstOrDefaultAsync(u => u.ImportedFrom == "plex" && u.ImportedId == account.Id, ct);
                            // In a dry run, an account that was never imported goes to the
                            // importer with Guid.Empty.
                            profileId = existing?.Id ?? Guid.Empty;
                            if (!req.DryRun)
                            {
                                // Finds or creates the user tied to this Plex account. An email
                                // from the mapping takes priority over the one Plex reports.
                                var user = await ImportedAccounts.EnsureAsync(
                                    db, "plex", account.Id, account.Name, m.Email ?? account.Email,
                                    defaultLanguage, ct);
                                profileId = user.Id;
                            }
                        }
                        results.Add(await importer.ImportAsync(client, settings.ServerUrl, account, profileId,
                            req.DryRun, ct));
                    }
                    catch (PlexException fatal)
                    {
                        // A failed mapping reports the requested ProfileId, not the resolved user
                        // id, with zero counts, an empty list and the exception Code.
                        results.Add(new PlexImportResult(account.Id, account.Name, m.ProfileId ?? Guid.Empty,
                            0, 0, 0, 0, [], fatal.Code));
                    }
                    // Clears tracked entities after each mapping, including failed ones, so state
                    // from one import cannot leak into the next SaveChanges.
                    db.ChangeTracker.Clear();
                }
                // Results come back in mapping order, with one row for each mapping that matched a
                // Plex account.
                return Results.Ok(results);
            }
            catch (PlexException ex) { return Problem(ex); }
        });
    }

    /// <summary>Jedno mapowanie: konto Plex → istniejący profil albo nowe konto.</summary>
    public sealed record PlexMapping(string AccountId, Guid? ProfileId, bool CreateAccount = false,
        string? Email = null);

    /// <summary>Żądanie importu: macierz dopasowania konto→profil. DryRun nic nie robi, zwraca liczby.</summary>
    public sealed record PlexImportRequest(List<PlexMapping> Mappings, bool DryRun);
}
