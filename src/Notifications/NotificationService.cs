/*
 * For each followed show, loads the episodes added after the oldest follower watermark, then for
 * each follower keeps only those newer than that follower's own watermark and advances the
 * watermark. It then checks the profile, user and age/library access before adding an in-app
 * notification and/or sending a Dutch or English HTML+text mail built by NewEpisodesMail.
 * Watermark changes, follow removals and new notifications are persisted together by the one
 * SaveChangesAsync at the end, after notifications older than 90 days are bulk-deleted.
 */
using System.Net;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Mail;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Notifications;

/// <summary>
/// Turns new episodes into per-follower nags: for every show with followers,
/// the episodes that arrived since the oldest follow-watermark — age/library-gated
/// per follower, never announced twice, and stale in-app rows are pruned.
/// </summary>
public sealed class NotificationService(
    MarqueeDb db,
    SettingsService settings,
    MailService mail,
    ILogger<NotificationService> log)
{
    /// <summary>
    /// Web defaults write camelCase property names, so DataJson holds "count" and "episodes".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public sealed record EpisodeInfo(Guid Id, int? Season, int? Episode, string Title);

    /// SxxEyy when numbered, otherwise the title.
    public static string Code(EpisodeInfo e) =>
        e.Season is null || e.Episode is null ? e.Title : $"S{e.Season:00}E{e.Episode:00}";

    /// <summary>
    /// Returns only the number of in-app notifications added; sent mails are not counted.
    /// </summary>
    public async Task<int> AnnounceNewEpisodesAsync(CancellationToken ct)
    {
        // Loaded with tracking so the watermark assignments below are saved by the final
        // SaveChangesAsync.
        var follows = await db.Follows.ToListAsync(ct);
        if (follows.Count == 0) return 0;
        var general = await settings.GetAsync<GeneralSettings>(ct);
        var mailOn = (await settings.GetAsync<MailSettings>(ct)).Enabled;
        var created = 0;

        // Grouping by show means one episode query serves all followers of that show.
        foreach (var byShow in follows.GroupBy(f => f.ShowId))
        {
            // Fetch everything newer than the oldest follower watermark; each
            // follower then takes only what their own watermark leaves over.
            var since = byShow.Min(f => f.NotifiedUpToUtc);
            var episodes = await db.Items.AsNoTracking()
                .Where(e => e.ShowId == byShow.Key && e.Type == ItemType.Episode && e.AddedAtUtc > since)
                .OrderBy(e => e.SeasonNumber).ThenBy(e => e.EpisodeNumber)
                .ToListAsync(ct);
            // With no newer episodes, no watermark in this group changes.
            if (episodes.Count == 0) continue;

            var show = await db.Items.AsNoTracking().FirstOrDefaultAsync(s => s.Id == byShow.Key, ct);
            // A followed show that no longer exists has its follows removed; the deletion is
            // written at the final save.
            if (show is null) { db.Follows.RemoveRange(byShow); continue; }

            foreach (var follow in byShow)
            {
                // Example: watermarks 10:00 and 12:00, episodes added at 11:00 and 13:00; the
                // query above uses 10:00 and gets both, the first follower gets both and the
                // second only the 13:00 one; both watermarks become 13:00.
                var fresh = episodes.Where(e => e.AddedAtUtc > follow.NotifiedUpToUtc).ToList();
                // The whole batch counts as seen, even when this follower is
                // not told about it.
                follow.NotifiedUpToUtc = episodes.Max(e => e.AddedAtUtc);
                // The watermark is already advanced here, so these episodes are not offered to
                // this follower again.
                if (fresh.Count == 0) continue;

                var profile = await db.Profiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == follow.ProfileId, ct);
                var user = profile is null
                    ? null
                    : await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == profile.UserId, ct);
                // Missing profiles, missing users and disabled users are skipped after their
                // watermark moved, so they get nothing for this batch later either.
                if (profile is null || user is null || user.Disabled) continue;

                var groupAccess = await GroupAccess.ForUserAsync(db, user, ct);
                // The age limit is the stricter of the profile's and the groups' limits, and the
                // libraries come from the groups.
                var access = new Access(GroupAccess.StricterAge(profile.MaxAge, groupAccess.MaxAge), groupAccess.Libraries).WithAllLocked();
                // A show the follower may not see yields no notification, and this batch is not
                // offered again.
                if (!AgeFilter.Allows(access, show, null)) continue;

                var infos = fresh.Select(e => new EpisodeInfo(e.Id, e.SeasonNumber, e.EpisodeNumber, e.Title))
                    .ToList();

                if (profile.NotifyInApp)
                {
                    // The show title is cut to 300 characters; DataJson keeps the full count but
                    // at most 20 episodes.
                    db.Notifications.Add(new Data.Notification
                    {
                        ProfileId = profile.Id,
                        Kind = "new_episodes",
                        ItemId = show.Id,
                        Title = show.Title.Length > 300 ? show.Title[..300] : show.Title,
                        DataJson = JsonSerializer.Serialize(new { count = infos.Count, episodes = infos.Take(20) }, Json)
                    });
                    created++;
                }

                // Mail needs the profile opt-in, mail enabled in settings (read once before the
                // loop) and a non-blank address.
                if (profile.NotifyEmail && mailOn && !string.IsNullOrWhiteSpace(user.Email))
                {
                    try
                    {
                        // Without a PublicUrl the mail has no watch button or link; TrimEnd avoids
                        // a double slash before "item".
                        string? link = string.IsNullOrWhiteSpace(general.PublicUrl)
                            ? null : $"{general.PublicUrl.TrimEnd('/')}/item/{show.Id}";
                        await mail.SendAsync(NewEpisodesMail(user.Email, profile.UiLanguage, general.ServerName,
                            profile.Name, show.Title, infos, link), ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the exception message is logged; the watermark has already moved,
                        // so the mail is not retried.
                        log.LogWarning("New-episode mail for {Show} to {Profile} failed: {Error}",
                            show.Title, profile.Name, ex.Message);
                    }
                }
            }
        }

        // In-app nudges are ephemeral; anything older than 90 days is mute.
        var cutoff = DateTime.UtcNow.AddDays(-90);
        // ExecuteDeleteAsync runs at once in the database, separate from the changes that
        // SaveChangesAsync writes next.
        await db.Notifications.Where(n => n.CreatedAtUtc < cutoff).ExecuteDeleteAsync(ct);
        await db.SaveChangesAsync(ct);
        if (created > 0) log.LogInformation("{Count} new-episode notifications created", created);
        return created;
    }

    internal static string Html(string s) => WebUtility.HtmlEncode(s);

    internal static OutgoingMail NewEpisodesMail(
        string to, string language, string serverName, string profileName,
        string show, List<EpisodeInfo> episodes, string? link)
    {
        // Only the exact code "nl" gives Dutch; any other language, empty included, gives English.
        var nl = language == "nl";
        var count = episodes.Count;
        var subject = nl
            ? count == 1 ? $"Nieuwe aflevering van {show}" : $"{count} nieuwe afleveringen van {show}"
            : count == 1 ? $"New episode of {show}" : $"{count} new episodes of {show}";

        // At most ten lines; episodes without a season number show only their title.
        var shown = episodes.Take(10)
            .Select(e => e.Season is null ? e.Title : $"{Code(e)} · {e.Title}")
            .ToList();
        // Example: 13 episodes give 10 lines plus "… and 3 more".
        if (count > 10) shown.Add(nl ? $"… en nog {count - 10}" : $"… and {count - 10} more");
        var greeting = nl
            ? $"Hoi {profileName}, er staat iets nieuws klaar op {serverName}:"
            : $"Hi {profileName}, something new is ready on {serverName}:";
        var foot = nl
            ? "Je krijgt deze mail omdat je deze serie volgt. Ontvolgen of meldingen uitzetten kan op je profielpagina."
            : "You get this mail because you follow this series. Unfollow it or turn mails off on your profile page.";

        // Each line is HTML-encoded before being put in its row.
        var rows = string.Concat(shown.Select(l =>
            $"<div style=\"padding:6px 0;border-bottom:1px solid #1D212E;color:#EDEFF5\">{Html(l)}</div>"));
        var button = link is null ? "" :
            $"<p style=\"padding-top:20px\"><a href=\"{Html(link)}\" style=\"display:inline-block;background:#FFB23F;color:#06070B;font-weight:700;text-decoration:none;padding:14px 24px;border-radius:999px\">{Html(nl ? "Nu kijken" : "Watch now")}</a></p>";

        // The server name, greeting, show title and footer are encoded here; rows and button were
        // encoded when built.
        var body = $"""
<!doctype html>
<html><body style="margin:0;background:#06070B;font-family:'Inter Tight',Segoe UI,Arial,sans-serif;color:#EDEFF5">
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#06070B;padding:32px 16px"><tr><td align="center">
<table role="presentation" width="560" cellpadding="0" cellspacing="0" style="max-width:560px;width:100%;background:#0F1118;border:1px solid #1D212E;border-radius:24px;padding:36px"><tr><td>
<div style="font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:22px;letter-spacing:6px;padding-bottom:24px">{Html(serverName.ToUpperInvariant())}</div>
<div style="font-size:15px;color:#B9BFD0;padding-bottom:10px">{Html(greeting)}</div>
<div style="font-family:'Big Shoulders Display',Impact,sans-serif;font-weight:900;font-size:34px;line-height:1.05;text-transform:uppercase;padding-bottom:16px">{Html(show)}</div>
{rows}
{button}
<div style="font-size:12px;color:#9AA1B5;border-top:1px solid #1D212E;padding-top:16px;margin-top:20px">{Html(foot)}</div>
</td></tr></table></td></tr></table></body></html>
""";
        // The plain-text part repeats the same lines unencoded, with the link on its own line when
        // present.
        var text = $"{greeting}\n\n{show}\n{string.Join("\n", shown)}{(link is null ? "" : $"\n\n{link}")}\n\n{foot}";
        return new OutgoingMail(to, subject, body, text);
    }
}
