using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

public static class RecordingEndpoints
{
    public static void MapRecordingAdminEndpoints(this RouteGroupBuilder liveAdmin)
    {
        liveAdmin.MapGet("/recording", async (SettingsService settings, AppPaths paths, RecorderRegistry registry,
                 MarqueeDb db, CancellationToken ct) =>
        {
            var s = await settings.GetAsync<RecordingSettings>(ct);
            var used = await db.Recordings.CountAsync(r => r.State == RecordingState.Recording, ct);
            var sched = await db.Recordings.CountAsync(r => r.State == RecordingState.Scheduled, ct);
            var done = await db.Recordings.CountAsync(r => r.State == RecordingState.Completed, ct);
            // Only completed recordings count toward the stored size.
            var sized = await db.Recordings.Where(r => r.State == RecordingState.Completed).SumAsync(r => r.SizeBytes, ct);
            return Results.Ok(new
            {
                folder = s.Folder,
                folderDefault = RecordingService.DefaultFolder(paths),
                paddingBefore = s.PaddingBeforeMinutes,
                paddingAfter = s.PaddingAfterMinutes,
                maxGb = s.MaxGb,
                keepDays = s.KeepDays,
                viewersCanRecord = s.ViewersCanRecord,
                libraryId = s.LibraryId,
                recording_streams = used,
                scheduled = sched,
                completed = done,
                completedBytes = sized
            });
        });

        liveAdmin.MapPut("/recording", async (SettingsRequest req, SettingsService settings, AppPaths paths,
                 MarqueeDb db, RecordingService recorder, CancellationToken ct) =>
        {
            var s = await settings.GetAsync<RecordingSettings>(ct);
            // Blank/null clears the override (back to the default folder); otherwise it must be an
            // absolute path that exists or can be created now - fail here, not silently at record time.
            var folder = string.IsNullOrWhiteSpace(req.Folder) ? null : req.Folder.Trim();
            if (folder is not null)
            {
                // Relative and drive-relative paths are rejected before any directory is created.
                if (!Path.IsPathFullyQualified(folder)) return Results.BadRequest(new { error = "folder_not_absolute" });
                // CreateDirectory does nothing when the folder already exists.
                try { Directory.CreateDirectory(folder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                { return Results.BadRequest(new { error = "folder_not_writable", detail = ex.Message }); }
            }
            s.Folder = folder;
            // Out-of-range values are clamped rather than rejected, so a 45-minute before-padding
            // is stored as 30.
            s.PaddingBeforeMinutes = Math.Clamp(req.PaddingBeforeMinutes, 0, 30);
            s.PaddingAfterMinutes = Math.Clamp(req.PaddingAfterMinutes, 0, 120);
            s.MaxGb = Math.Clamp(req.MaxGb, 0, 100_000);
            s.KeepDays = Math.Clamp(req.KeepDays, 0, 3650);
            s.ViewersCanRecord = req.ViewersCanRecord;
            await settings.SaveAsync(s, ct);
            // The library's folder is what gets scanned; re-point the existing one.
            if (s.LibraryId is not null)
                await RecordingService.EnsureLibraryAsync(db, settings, RecordingService.FolderOf(s, paths), ct);
            recorder.Wake();
            return Results.NoContent();
        });
    }

    public static void MapRecordingEndpoints(this RouteGroupBuilder live)
    {
        var recs = live.MapGroup("/recordings");

        recs.MapGet("", List);

        recs.MapPost("", async (ScheduleRequest req, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, RecordingService recorder, CancellationToken ct) =>
        {
            if (!await CanRecordAsync(principal, settings, ct)) return NotAllowed();
            // The programme is matched by exact start, so the client's time must convert to the
            // stored UTC instant. A DateTime with Unspecified kind is treated as local here.
            var start = req.Start.ToUniversalTime();
            var prog = await db.Programmes.AsNoTracking().FirstOrDefaultAsync(
                x => x.ChannelId == req.ChannelId && x.StartUtc == start, ct);
            // A channel that isn't visible gives the same 404 as one that doesn't exist.
            var channel = (await LiveEndpoints.VisibleChannelsAsync(db, ct)).FirstOrDefault(c => c.Id == req.ChannelId);
            // A programme that has already ended can't be scheduled.
            if (prog is null || channel is null || prog.EndUtc <= DateTime.UtcNow) return Results.NotFound();
            // A recording already exists for this exact slot: when it's spent is a valid target
            // again (record the whole day and rerun it), otherwise say so rather than stacking a copy.
            var existing = await db.Recordings.FirstOrDefaultAsync(r => r.ChannelId == prog.ChannelId && r.StartUtc == prog.StartUtc, ct);
            // A Cancelled or Failed row for the slot is removed in the same SaveChangesAsync that
            // adds the new one. Any other state blocks the request.
            if (existing is not null && existing.State is not (RecordingState.Cancelled or RecordingState.Failed))
                return Results.Conflict(new { error = "already_planned", id = existing.Id });
            if (existing is not null) db.Recordings.Remove(existing);
            var settingsVal = await settings.GetAsync<RecordingSettings>(ct);
            var rec = RecordingService.FromProgramme(prog, channel.Name, settingsVal, principal.UserId()!.Value, Who(principal));
            db.Recordings.Add(rec);
            await db.SaveChangesAsync(ct);
            recorder.Wake();
            return Results.Ok(Json(rec, principal, channel.HasLogo, conflict: false));
        });

        // "Record now": record a channel immediately, from now to the end of what's on.
        recs.MapPost("/now", async (NowRequest req, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, RecordingService recorder, CancellationToken ct) =>
        {
            if (!await CanRecordAsync(principal, settings, ct)) return NotAllowed();
            var channel = (await LiveEndpoints.VisibleChannelsAsync(db, ct)).FirstOrDefault(c => c.Id == req.ChannelId);
            if (channel is null) return Results.NotFound();
            // A recording running or planned over this very moment on the channel wins.
            var now = DateTime.UtcNow;
            // The window used is the unpadded StartUtc..EndUtc, so a take that is only in its
            // padding doesn't block a new one.
            var current = await db.Recordings.FirstOrDefaultAsync(r =>
                r.ChannelId == channel.Id
                && (r.State == RecordingState.Recording || r.State == RecordingState.Scheduled)
                && r.StartUtc <= now && r.EndUtc > now, ct);
            if (current is not null) return Results.Conflict(new { error = "already_planned", id = current.Id });
            var settingsVal = await settings.GetAsync<RecordingSettings>(ct);
            var prog = await db.Programmes.AsNoTracking()
                .FirstOrDefaultAsync(p => p.ChannelId == channel.Id && p.StartUtc <= now && p.EndUtc > now, ct);
            Recording rec;
            // An explicit Minutes value overrides the current programme, even when something is
            // on.
            if (prog is not null && req.Minutes is null)
            {
                // Stretch the current airing until its scheduled end.
                rec = RecordingService.FromProgramme(prog, channel.Name, settingsVal,
                    principal.UserId()!.Value, Who(principal));
                // A stray row for the same airing from an earlier attempt mustn't survive into the new take; a
                // completed take keeps its row, so its file stays listed.
                var old = await db.Recordings.FirstOrDefaultAsync(r => r.ChannelId == prog.ChannelId && r.StartUtc == prog.StartUtc, ct);
                if (old is not null && old.State != RecordingState.Completed) db.Recordings.Remove(old);
            }
            else
            {
                // Nothing on now, or a length was asked for - a plain fixed-length recording of the channel.
                var length = Math.Clamp(req.Minutes ?? 60, 5, 360);
                rec = new Recording
                {
                    ChannelId = channel.Id,
                    ChannelName = channel.Name,
                    Title = prog?.Title ?? channel.Name,
                    SubTitle = prog?.SubTitle,
                    Description = prog?.Description,
                    Category = prog?.Category,
                    StartUtc = now,
                    EndUtc = now.AddMinutes(length),
                    PaddingAfterMinutes = 0,
                    State = RecordingState.Scheduled,
                    CreatedByUserId = principal.UserId()!.Value,
                    CreatedByName = Who(principal)
                };
            }
            // Applies to both branches. It overwrites the before-padding FromProgramme took from
            // settings, while the after-padding from settings is kept.
            rec.PaddingBeforeMinutes = 0;     // already on; there's no "before" to record
            db.Recordings.Add(rec);
            await db.SaveChangesAsync(ct);
            recorder.Wake();
            return Results.Ok(Json(rec, principal, channel.HasLogo, conflict: false));
        });

        // Edit a scheduled recording: keep/padding.
        recs.MapPatch("/{id:guid}", async (Guid id, UpdateRequest req, ClaimsPrincipal principal,
            MarqueeDb db, RecordingService recorder, CancellationToken ct) =>
        {
            var rec = await db.Recordings.FirstOrDefaultAsync(r => r.Id == id, ct);
            if (rec is null) return Results.NotFound();
            if (!CanManage(principal, rec.CreatedByUserId)) return NotAllowed();
            // Keep can be changed in every state.
            if (req.Keep is { } k) rec.Keep = k;
            // Padding moves the *end* of the take, which is live data while it's recording: a padding
            // change has to re-arm the stop timer or the cut happens at the old time.
            if (req.PaddingAfterMinutes is { } after && rec.State is RecordingState.Scheduled or RecordingState.Recording)
            {
                rec.PaddingAfterMinutes = Math.Clamp(after, 0, 180);
                // Padding is assigned above, so RecordUntilUtc is read after the change.
                // Recordings in any other state ignore a padding change without an error.
                recorder.SetUntil(rec.Id, rec.RecordUntilUtc);
            }
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        recs.MapPost("/{id:guid}/stop", async (Guid id, ClaimsPrincipal principal,
            MarqueeDb db, RecordingService recorder, CancellationToken ct) =>
        {
            var rec = await db.Recordings.FirstOrDefaultAsync(r => r.Id == id, ct);
            if (rec is null) return Results.NotFound();
            if (!CanManage(principal, rec.CreatedByUserId)) return NotAllowed();
            // For any other state this returns 204 and changes nothing.
            if (rec.State == RecordingState.Recording) recorder.StopNow(id);
            return Results.NoContent();
        });

        recs.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, RecordingService recorder, LibraryScanner scanner, CancellationToken ct) =>
        {
            var rec = await db.Recordings.FirstOrDefaultAsync(r => r.Id == id, ct);
            if (rec is null) return Results.NotFound();
            if (!CanManage(principal, rec.CreatedByUserId)) return NotAllowed();
            switch (rec.State)
            {
                case RecordingState.Scheduled:
                    // An unrun *occurrence* of a rule must not be deleted, or the rule reschedules
                    // the same airing. The cancelled tombstone is what stops that.
                    if (rec.RuleId is not null) rec.State = RecordingState.Cancelled;
                    else db.Recordings.Remove(rec);
                    break;
                case RecordingState.Recording:
                    // The Cancelled state is saved before StopNow is called, so the row is already
                    // final when the recorder acts. The early return skips the second save below.
                    rec.State = RecordingState.Cancelled;    // a rule must not reschedule it
                    rec.FinishedAtUtc = DateTime.UtcNow;
                    await db.SaveChangesAsync(ct);
                    recorder.StopNow(id);
                    return Results.NoContent();
                // Covers Completed, Failed and Cancelled. The file goes first, then the row. A
                // rescan is queued only when there was a file.
                default:
                    RecordingService.DeleteFile(rec.FilePath);
                    db.Recordings.Remove(rec);
                    // Re-scan so the item drops out of the library.
                    if ((await settings.GetAsync<RecordingSettings>(ct)).LibraryId is { } lib)
                        if (rec.FilePath is not null) scanner.Enqueue(lib);
                    break;
            }
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });

        // --- Rules ---------------------------------------------------------------
        // Anyone who may record may create a rule (consistent with the record endpoints);
        // managing one is Admin-or-owner.

        recs.MapPost("/rules", async (RuleRequest req, ClaimsPrincipal principal, MarqueeDb db,
            SettingsService settings, RecordingService recorder, CancellationToken ct) =>
        {
            if (!await CanRecordAsync(principal, settings, ct)) return NotAllowed();
            var title = req.Title?.Trim() ?? "";
            // Empty and over-long titles both return title_required.
            if (title.Length is 0 or > 300) return Results.BadRequest(new { error = "title_required" });
            string? channelName = null;
            if (req.ChannelId is { } cid)
            {
                // An explicit channel must exist; null deliberately means "any channel".
                channelName = await db.Channels.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Name).FirstOrDefaultAsync(ct);
                if (channelName is null) return Results.NotFound();
            }
            // A rule already covering this (title, channel) is a conflict; a different title on the
            // same channel is fine and simply adds a rule.
            var normalized = RecordingRules.Normalize(title);
            var rules = await db.RecordingRules.AsNoTracking().Where(r => r.ChannelId == req.ChannelId).ToListAsync(ct);
            // Titles are compared after normalizing, in memory, against rules with the same
            // ChannelId. A null ChannelId matches only the any-channel rules, so a
            // channel-specific rule with the same title is not a duplicate.
            var dup = rules.FirstOrDefault(r => RecordingRules.Normalize(r.Title) == normalized);
            if (dup is not null) return Results.Conflict(new { error = "already_planned", id = dup.Id });
            var rule = new RecordingRule
            {
                Title = title,
                ChannelId = req.ChannelId,
                ChannelName = channelName,
                NewOnly = req.NewOnly,
                KeepLatest = Math.Clamp(req.KeepLatest, 0, 999),
                CreatedByUserId = principal.UserId()!.Value,
                CreatedByName = Who(principal)
            };
            db.RecordingRules.Add(rule);
            await db.SaveChangesAsync(ct);
            recorder.Wake(rules: true);
            return Results.Ok(RuleJson(rule, principal, planned: 0, recorded: 0));
        });

        recs.MapPatch("/rules/{id:guid}", async (Guid id, RuleUpdate req, ClaimsPrincipal principal,
            MarqueeDb db, RecordingService recorder, CancellationToken ct) =>
        {
            var rule = await db.RecordingRules.FirstOrDefaultAsync(r => r.Id == id, ct);
            if (rule is null) return Results.NotFound();
            if (!CanManage(principal, rule.CreatedByUserId)) return NotAllowed();
            // A null field leaves the current value unchanged.
            rule.NewOnly = req.NewOnly ?? rule.NewOnly;
            rule.KeepLatest = Math.Clamp(req.KeepLatest ?? rule.KeepLatest, 0, 999);
            rule.Enabled = req.Enabled ?? rule.Enabled;
            // A disabled rule must stop pulling from EPG: its unrun plans go, everything else stays.
            if (!rule.Enabled)
                await db.Recordings.Where(r => r.RuleId == id && r.State == RecordingState.Scheduled).ExecuteDeleteAsync(ct);
            await db.SaveChangesAsync(ct);
            recorder.Wake(rules: true);
            return Results.NoContent();
        });

        // Deleting a rule drops its unrun plans and cancelled tombstones; the other recordings
        // stay behind as ordinary ones, detached from the rule.
        recs.MapDelete("/rules/{id:guid}", async (Guid id, ClaimsPrincipal principal, MarqueeDb db, CancellationToken ct) =>
        {
            var rule = await db.RecordingRules.FirstOrDefaultAsync(r => r.Id == id, ct);
            if (rule is null) return Results.NotFound();
            if (!CanManage(principal, rule.CreatedByUserId)) return NotAllowed();
            // The order matters. Unrun plans and tombstones are deleted first, then whatever is
            // left is detached. Detaching first would clear RuleId, and this delete would then
            // match nothing.
            await db.Recordings.Where(r => r.RuleId == id
                && (r.State == RecordingState.Scheduled || r.State == RecordingState.Cancelled)).ExecuteDeleteAsync(ct);
            // Both bulk statements run at once, outside the SaveChangesAsync below, so they stay
            // applied even if removing the rule fails.
            await db.Recordings.Where(r => r.RuleId == id).ExecuteUpdateAsync(u => u.SetProperty(r => r.RuleId, (Guid?)null), ct);
            db.RecordingRules.Remove(rule);
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        });
    }

    private static bool IsAdmin(ClaimsPrincipal p) => p.IsInRole("Admin");

    // Viewers record only when admins allow it.
    private static async Task<bool> CanRecordAsync(ClaimsPrincipal p, SettingsService settings, CancellationToken ct) =>
        IsAdmin(p) || (await settings.GetAsync<RecordingSettings>(ct)).ViewersCanRecord;

    private static bool CanManage(ClaimsPrincipal p, Guid owner) =>
        IsAdmin(p) || p.UserId() == owner;

    private static IResult NotAllowed() => Results.Json(new { error = "recording_not_allowed" }, statusCode: 403);

    /// <summary>
    /// Returns an empty string when the identity has no name.
    /// </summary>
    private static string Who(ClaimsPrincipal p) => p.Identity?.Name ?? "";

    internal static object Json(Recording r, ClaimsPrincipal p, bool hasLogo, bool conflict) => new
    {
        r.Id, r.ChannelId, r.ChannelName,
        channelLogo = hasLogo ? $"/api/live/logos/{r.ChannelId}" : null,
        r.Title, r.SubTitle, r.Description, r.Category,
        r.StartUtc, r.EndUtc, r.RecordFromUtc, r.RecordUntilUtc,
        state = r.State.ToString().ToLowerInvariant(), r.Error,
        sizeBytes = r.SizeBytes, itemId = r.ItemId, keep = r.Keep,
        ruleId = r.RuleId,
        r.CreatedByName,
        canManage = CanManage(p, r.CreatedByUserId),
        conflict // another scheduled/running recording overlaps this window
    };

    // programmesPlanned counts the rule's still-scheduled occurrences; recorded counts
    // the ones that completed.
    private static object RuleJson(RecordingRule r, ClaimsPrincipal p, int planned, int recorded) => new
    {
        r.Id, r.Title, r.ChannelId, r.ChannelName, r.NewOnly, r.KeepLatest, r.Enabled,
        r.CreatedByName,
        canManage = CanManage(p, r.CreatedByUserId),
        programmesPlanned = planned,
        programmesRecorded = recorded
    };

    private static async Task<IResult> List(ClaimsPrincipal principal, MarqueeDb db, SettingsService settings, AppPaths paths, CancellationToken ct)
    {
        var settingsVal = await settings.GetAsync<RecordingSettings>(ct);
        // Ascending start order is what the scheduled list keeps; completed and failed are
        // re-sorted newest first.
        var rows = await db.Recordings.AsNoTracking().OrderBy(r => r.StartUtc).ToListAsync(ct);
        var rules = await db.RecordingRules.AsNoTracking().OrderBy(r => r.Title).ToListAsync(ct);
        var channels = await db.Channels.AsNoTracking().Select(c => new { c.Id, c.SourceId, HasLogo = c.LogoUrl != null }).ToDictionaryAsync(c => c.Id, ct);
        var maxBySource = await db.IptvSources.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.MaxStreams, ct);
        // Rows whose channel is no longer known get a null source and are never marked as
        // conflicts.
        var conflicts = Conflicts(rows, r => channels.TryGetValue(r.ChannelId, out var c) ? c.SourceId : null, maxBySource);

        object Js(Recording r) => Json(r, principal,
            channels.TryGetValue(r.ChannelId, out var c) && c.HasLogo, conflicts.Contains(r.Id));

        var dir = RecordingService.FolderOf(settingsVal, paths);
        long? free = null;
        try
        {
            // Before the recording folder exists, free space is read from the drive holding the
            // data folder. Any failure leaves freeBytes null.
            var probe = Directory.Exists(dir) ? dir : paths.Data;
            free = new DriveInfo(Path.GetPathRoot(probe)!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }  // no free space to report
        var canRecord = await CanRecordAsync(principal, settings, ct);

        var scheduled = rows.Where(r => r.State is RecordingState.Scheduled or RecordingState.Recording).Select(Js);
        var completed = rows.Where(r => r.State == RecordingState.Completed).OrderByDescending(r => r.StartUtc).Select(Js);
        var failed = rows.Where(r => r.State == RecordingState.Failed).OrderByDescending(r => r.StartUtc).Select(Js);

        var rulesOut = rules.Select(r => RuleJson(r, principal,
            planned: rows.Count(x => x.RuleId == r.Id && x.State == RecordingState.Scheduled),
            recorded: rows.Count(x => x.RuleId == r.Id && x.State == RecordingState.Completed)));
        // Like the admin totals, only completed recordings count as used storage.
        var used = rows.Where(r => r.State == RecordingState.Completed).Sum(r => r.SizeBytes);
        // MaxGb is widened to long before multiplying. For example, 500 gives 536,870,912,000
        // bytes, and the 100,000 cap still fits. A MaxGb of 0 is reported as null.
        var maxBytes = settingsVal.MaxGb > 0 ? settingsVal.MaxGb * 1024L * 1024 * 1024 : (long?)null;
        return Results.Ok(new
        {
            canRecord,
            libraryId = settingsVal.LibraryId,
            scheduled, completed, failed,
            rules = rulesOut,
            storage = new { usedBytes = used, maxBytes, freeBytes = free, keepDays = settingsVal.KeepDays }
        });
    }

    /// <summary>
    /// Conflicting recording ids among scheduled or running rows: a recording conflicts when at least
    /// "this source's stream limit" earlier rows of the same source overlap its window. Sources
    /// without a stream limit (0) never conflict.
    /// </summary>
    internal static HashSet<Guid> Conflicts(IReadOnlyList<Recording> all, Func<Recording, Guid?> sourceOf,
        IReadOnlyDictionary<Guid, int> maxStreams)
    {
        var conflicts = new HashSet<Guid>();
        var live = all.Where(r => r.State is RecordingState.Scheduled or RecordingState.Recording).ToList();
        foreach (var group in live.GroupBy(sourceOf))
        {
            // A null source (unknown channel) and a source id missing from the map both give cap
            // 0. The group is then skipped, so its rows are never flagged.
            var cap = group.Key is { } sid ? maxStreams.GetValueOrDefault(sid) : 0;
            if (cap <= 0) continue;
            // Rows are ordered by padded start, and each one counts only the earlier rows whose
            // windows overlap its own. The windows are half-open, so one take ending at 21:00 and
            // another starting at 21:00 don't overlap. With cap 2 and three takes all covering
            // 20:00–21:00, only the third is flagged.
            var sorted = group.OrderBy(g => g.RecordFromUtc).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var r = sorted[i];
                var overlaps = sorted.Take(i).Count(o => o.RecordFromUtc < r.RecordUntilUtc && r.RecordFromUtc < o.RecordUntilUtc);
                if (overlaps >= cap) conflicts.Add(r.Id);
            }
        }
        return conflicts;
    }

    // Per-(channel,start) EPG markers for a guide view. RunningOn gives the recording running on a
    // channel right now (for the card's player link).
    internal sealed class Marks
    {
        private readonly Dictionary<(Guid, DateTime), Recording> _recordings;
        private readonly List<RecordingRule> _rules;
        private Marks(Dictionary<(Guid, DateTime), Recording> recordings, List<RecordingRule> rules)
        {
            _recordings = recordings; _rules = rules;
        }

        public static async Task<Marks> LoadAsync(MarqueeDb db, IReadOnlyCollection<Guid> channels,
            DateTime from, DateTime until, CancellationToken ct)
        {
            // Only recordings overlapping from..until are loaded, and Cancelled and Failed rows
            // produce no marker.
            var recs = await db.Recordings.AsNoTracking()
                .Where(r => channels.Contains(r.ChannelId) && r.EndUtc > from && r.StartUtc < until
                    && r.State != RecordingState.Cancelled && r.State != RecordingState.Failed)
                .ToListAsync(ct);
            var rules = await db.RecordingRules.AsNoTracking().Where(r => r.Enabled).ToListAsync(ct);
            // TryAdd: several rows on the same slot keep the first one.
            var recordings = new Dictionary<(Guid, DateTime), Recording>();
            // Marks are keyed on exact (channel, start). A fixed-length "record now" row starts at
            // the request time, so it marks a programme only if that programme began at that same
            // instant.
            foreach (var r in recs) recordings.TryAdd((r.ChannelId, r.StartUtc), r);
            return new Marks(recordings, rules);
        }

        public (string? Recording, Guid? RecordingId, bool Rule) For(EpgProgramme p)
        {
            var rec = _recordings.GetValueOrDefault((p.ChannelId, p.StartUtc));
            // The rule flag is set regardless of whether a recording row exists for the slot.
            var rule = _rules.Any(r => RecordingRules.Matches(r, p));
            return (rec?.State.ToString().ToLowerInvariant(), rec?.Id, rule);
        }

        /// <summary>
        /// Also catches a Scheduled row whose padded window already covers now but whose state
        /// isn't Recording yet. Only rows loaded for the guide window are searched.
        /// </summary>
        public Recording? RunningOn(Guid channelId) => _recordings.Values.FirstOrDefault(r =>
            r.ChannelId == channelId && (r.State == RecordingState.Recording
                || (r.State == RecordingState.Scheduled && r.RecordFromUtc <= DateTime.UtcNow && r.RecordUntilUtc > DateTime.UtcNow)));
    }

    /// <summary>
    /// Start must equal the programme's start exactly, or the request gets 404.
    /// </summary>
    public sealed record ScheduleRequest(Guid ChannelId, DateTime Start);
    // Minutes = null: record to the current programme's end (60 min when nothing is on).
    public sealed record NowRequest(Guid ChannelId, int? Minutes);
    public sealed record UpdateRequest(bool? Keep, int? PaddingAfterMinutes);
    // ChannelId omitted/null = record the title on every channel (name-only rule).
    public sealed record RuleRequest(string Title, Guid? ChannelId, bool NewOnly = true, int KeepLatest = 0);
    public sealed record RuleUpdate(bool? NewOnly, int? KeepLatest, bool? Enabled);
    public sealed record SettingsRequest(string? Folder, int PaddingBeforeMinutes, int PaddingAfterMinutes,
        int MaxGb, int KeepDays, bool ViewersCanRecord);
}
