using System.Collections.Concurrent;
using System.Diagnostics;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Live;

/// <summary>
/// Records programmes from IPTV channels to Matroska files. ffmpeg copies the streams as they are,
/// so recording costs little CPU and keeps the original picture and sound. Each recording runs until
/// its end time, which can be moved while it is recording.
/// </summary>
public sealed class RecordingService(
    IServiceScopeFactory scopes, AppPaths paths, FfmpegTools tools, RecorderRegistry registry,
    LiveSessionManager live, LibraryScanner scanner, ILogger<RecordingService> log) : BackgroundService
{
    /// <summary>What ffmpeg may open.</summary>
    private const string ProtocolWhitelist = "file,http,https,tcp,tls,crypto,hls,applehttp,rtmp,rtsp,rtp,udp";

    /// <summary>A recording does not start with less free space than this on the disk.</summary>
    private const long MinFreeBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Where the partial files go until the programme is finished.</summary>
    private const string WorkFolder = ".recording";

    /// <summary>How long joining the parts of one programme may take; a copy of hours of video is done in minutes.</summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<Guid, Recorder> _recorders = new();
    private readonly ConcurrentDictionary<Guid, byte> _finishing = new();
    private readonly SemaphoreSlim _wake = new(0);

    /// <summary>The folder recordings are written to and read from, with the default filled in.</summary>
    public static string DefaultFolder(AppPaths paths) => Path.Combine(paths.Data, "recordings");

    /// <summary>Where a settings object says the folder is, for other code that needs the same answer.</summary>
    public static string FolderOf(RecordingSettings s, AppPaths paths)
        => string.IsNullOrWhiteSpace(s.Folder) ? DefaultFolder(paths) : Path.GetFullPath(s.Folder.Trim());

    /// <summary>Checks again now instead of waiting out the next loop. Called after something changes what should happen.</summary>
    public void Wake(bool rules = false)
    {
        // With MinValue the five-minute check below passes on the next tick.
        if (rules) _lastRules = DateTime.MinValue;
        _wake.Release();
    }

    /// <summary>Stops one programme now instead of at its end time.</summary>
    public void StopNow(Guid id)
    {
        // Only the end time moves here. The stop itself happens on the tick, which Wake brings
        // forward.
        if (_recorders.TryGetValue(id, out var r)) r.Until = DateTime.UtcNow;
        Wake();
    }

    /// <summary>Changes when a programme that is being recorded stops, for example because the guide says it ended late.</summary>
    public void SetUntil(Guid id, DateTime until)
    {
        // Only the recorder in memory changes, and nothing wakes, so the new time takes effect
        // within about 10 seconds. With no recorder for the id, nothing happens.
        if (_recorders.TryGetValue(id, out var r)) r.Until = until;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Gives the rest of startup a moment first.
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ContinueWith(_ => { }, CancellationToken.None);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await TickAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Recording check failed"); }
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(10), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        // Each ffmpeg is asked to stop so its part is written out. The recordings stay in
        // Recording state and are resumed or finished on the next start.
        foreach (var r in _recorders.Values)
        {
            await StopProcessAsync(r);
            Unhook(r);
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var settingsService = scope.ServiceProvider.GetRequiredService<SettingsService>();
        var settings = await settingsService.GetAsync<RecordingSettings>(ct);
        // Recordings and series rules both need Live TV to be switched on.
        var liveOn = (await settingsService.GetAsync<ModuleSettings>(ct)).LiveTv;
        var now = DateTime.UtcNow;
        var root = FolderOf(settings, paths);

        if (liveOn && now - _lastRules > TimeSpan.FromMinutes(5)) { _lastRules = now; await PlanSeriesAsync(db, settings, now, ct); }

        var jobs = await db.Recordings
            .Where(r => r.State == RecordingState.Scheduled || r.State == RecordingState.Recording)
            .ToListAsync(ct);
        foreach (var rec in jobs)
        {
            if (_recorders.ContainsKey(rec.Id) || _finishing.ContainsKey(rec.Id)) continue;
            if (rec.State == RecordingState.Recording)
            {
                // Left in progress without a recorder, for example by a restart: it carries on while
                // there is time left, otherwise it is finished with whatever it has.
                if (!liveOn || rec.RecordUntilUtc <= now.AddSeconds(30))
                {
                    // TryAdd makes sure only one finish runs per id. The marker stays until
                    // FinishAsync's finally, so the checks at the top of the loop skip the id
                    // meanwhile.
                    if (_finishing.TryAdd(rec.Id, 0))
                        _ = Task.Run(() => FinishAsync(rec.Id, root, settings, CancellationToken.None));
                }
                else await StartAsync(db, settingsService, rec, root, ct); // Still time left, so it carries on.
            }
            else if (rec.RecordUntilUtc <= now)
            {
                // ??= keeps an earlier reason such as "live_busy" from StartAsync, so a broadcast
                // that never got a stream fails with that reason rather than "missed".
                rec.State = RecordingState.Failed; rec.Error ??= "missed"; rec.FinishedAtUtc = now;
            }
            else if (liveOn && rec.RecordFromUtc <= now) // No point before the module is switched on.
                await StartAsync(db, settingsService, rec, root, ct);
        }
        await db.SaveChangesAsync(ct);

        // A snapshot, because finishing tasks remove entries from the dictionary in the
        // background.
        foreach (var r in _recorders.Values.ToList())
        {
            if (r.Finishing) continue;
            // Past its end time, or Live TV was switched off: stop and keep what was recorded.
            if (!liveOn || DateTime.UtcNow >= r.Until)
            {
                // Both markers are set before the task starts, so neither loop in this method
                // picks the id up again while it is stopping.
                r.Finishing = true;
                _finishing.TryAdd(r.Id, 0);
                _ = Task.Run(async () =>
                {
                    // Wake after Unhook, because releasing the stream can let a recording that was
                    // waiting on "live_busy" start at once.
                    try { await StopProcessAsync(r); Unhook(r); Wake(); }
                    catch (Exception ex) { log.LogWarning(ex, "Stopping recording {Id} failed", r.Id); }
                    // This runs even when stopping threw. FinishAsync's own TryRemove then stops
                    // the process again.
                    await FinishAsync(r.Id, root, settings, CancellationToken.None);
                });
                continue;
            }
            // The live session this part shares can go away under the recording. Then a new part is
            // started at once instead of waiting out a retry. Checked before the exit below, because
            // ffmpeg leaves once its input is closed, and its exit alone does not tell why.
            if (r.Borrowed is { } held)
            {
                var p = r.Process;
                if (p is { HasExited: false } && !live.KeepAlive(held.SessionId, held.Key))
                {
                    await StopProcessAsync(r);
                    r.RetryAtUtc = DateTime.UtcNow;
                    StartPart(r);
                    continue;
                }
            }
            if (r.Process == null || r.Process.HasExited)
            {
                if (r.Process is { HasExited: true })
                {
                    log.LogInformation("Recording {Id}: stream ended early ({Error}), reconnecting", r.Id, r.LastError);
                    r.Process.Dispose(); r.Process = null;
                    // After an early exit the next part waits 10 seconds. A new recorder's
                    // RetryAtUtc is DateTime.MinValue, so its first part is never delayed.
                    r.RetryAtUtc = DateTime.UtcNow.AddSeconds(10);
                }
                if (DateTime.UtcNow >= r.RetryAtUtc) StartPart(r); // A stream that keeps failing is retried, not hammered.
            }
        }
        await LinkItemsAsync(db, ct);

        if (now - _lastCleanup > TimeSpan.FromHours(1)) { _lastCleanup = now; await CleanUpAsync(db, settings, ct); }
    }

    /// <summary>
    /// Both start as DateTime.MinValue, so the first tick plans rules and cleans up.
    /// </summary>
    private DateTime _lastRules, _lastCleanup;

    /// <summary>
    /// Schedules broadcasts that match a rule, when they have not been scheduled already. Only
    /// broadcasts on channels that are currently offered, and that have not ended a couple of
    /// minutes from now, are considered.
    /// </summary>
    private async Task PlanSeriesAsync(MarqueeDb db, RecordingSettings settings, DateTime now, CancellationToken ct)
    {
        var rules = await db.RecordingRules.AsNoTracking().Where(r => r.Enabled).ToListAsync(ct);
        if (rules.Count == 0) return;
        var visible = (await LiveEndpoints.VisibleChannelsAsync(db, ct)).ToDictionary(c => c.Id);
        var names = await db.Channels.AsNoTracking().Where(c => visible.Keys.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Titles are compared normalised, in memory after the query, so the query itself returns
        // every programme on visible channels that ends after the cut-off.
        var titles = rules.Select(r => RecordingRules.Normalize(r.Title)).Distinct().ToList();
        var soon = now.AddMinutes(2); // Something about to end is not worth starting.
        var programmes = (await db.Programmes.AsNoTracking()
            .Where(p => p.EndUtc > soon && visible.Keys.Contains(p.ChannelId)).ToListAsync(ct))
            .Where(p => titles.Contains(RecordingRules.Normalize(p.Title))).OrderBy(p => p.StartUtc).ToList();
        if (programmes.Count == 0) return;
        var from = programmes.Min(p => p.StartUtc);
        // Takes recordings ending after one day before the earliest matching programme, plus every
        // rule-made recording whatever its age, so IsRepeat sees a rule's whole history. If the
        // earliest programme starts at 20:00, recordings ending after 20:00 the day before are
        // included.
        var existing = await db.Recordings.AsNoTracking().Where(r => r.EndUtc > from.AddDays(-1) || r.RuleId != null).ToListAsync(ct);
        var added = 0;
        foreach (var rule in rules)
        {
            var mine = existing.Where(r => r.RuleId == rule.Id).ToList();
            foreach (var p in programmes.Where(p => RecordingRules.Matches(rule, p)))
            {
                // Already scheduled on this channel at this time, by a rule or by hand.
                if (existing.Any(r => r.ChannelId == p.ChannelId && r.StartUtc == p.StartUtc)) continue;
                // The same programme starting at the same time on another channel is recorded only once.
                if (existing.Any(r => r.StartUtc == p.StartUtc
                    && RecordingRules.Normalize(r.Title) == RecordingRules.Normalize(p.Title)
                    && r.State != RecordingState.Cancelled)) continue;
                if (rule.NewOnly && RecordingRules.IsRepeat(p, mine)) continue;
                var rec = FromProgramme(p, names.GetValueOrDefault(p.ChannelId) ?? "", settings, rule.CreatedByUserId, rule.CreatedByName);
                rec.RuleId = rule.Id;
                db.Recordings.Add(rec);
                // Added to both lists so that later broadcasts and later rules in this pass see
                // it. Two rules matching one broadcast give one recording.
                existing.Add(rec); mine.Add(rec);
                added++;
            }
        }
        if (added > 0) { await db.SaveChangesAsync(ct); log.LogInformation("Series recordings: {Count} broadcasts planned", added); }
    }

    public static Recording FromProgramme(EpgProgramme p, string channelName, RecordingSettings settings, Guid userId, string userName)
        => new()
        {
            ChannelId = p.ChannelId, ChannelName = channelName,
            Title = p.Title, SubTitle = p.SubTitle, Description = p.Description, Category = p.Category,
            StartUtc = p.StartUtc, EndUtc = p.EndUtc,
            PaddingBeforeMinutes = Math.Clamp(settings.PaddingBeforeMinutes, 0, 30),
            PaddingAfterMinutes = Math.Clamp(settings.PaddingAfterMinutes, 0, 120),
            State = RecordingState.Scheduled,
            CreatedByUserId = userId, CreatedByName = userName,
        };

    private async Task StartAsync(MarqueeDb db, SettingsService settingsService, Recording rec, string root, CancellationToken ct)
    {
        var channel = await db.Channels.AsNoTracking().FirstOrDefaultAsync(c => c.Id == rec.ChannelId, ct);
        var source = channel == null ? null : await db.IptvSources.AsNoTracking().FirstOrDefaultAsync(s => s.Id == channel.SourceId, ct);
        if (channel == null || source == null || !source.Enabled)
        {
            Fail(rec, "channel_gone");
            return;
        }
        // With every stream of the provider in use, the recording can only start by sharing a live
        // session already playing this channel; otherwise it waits and is tried again.
        if (source.MaxStreams > 0 && live.StreamsFor(source.Id) >= source.MaxStreams && !live.HasSession(channel.Id))
        {
            rec.Error = "live_busy";
            return;
        }
        var work = Path.Combine(root, WorkFolder);
        try
        {
            Directory.CreateDirectory(work);
            // Only Windows needs the attribute. Elsewhere the leading dot already hides the
            // folder.
            if (OperatingSystem.IsWindows()) File.SetAttributes(work, File.GetAttributes(work) | FileAttributes.Hidden);
            // 2 GiB is 2,147,483,648 bytes, measured on the drive holding the work folder. Too
            // little fails the recording rather than retrying.
            var free = new DriveInfo(Path.GetPathRoot(work)!).AvailableFreeSpace;
            if (free < MinFreeBytes) { Fail(rec, "disk_full"); return; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Fail(rec, "folder: " + ex.Message);
            return;
        }
        var settings = await settingsService.GetAsync<TranscodingSettings>(ct);
        tools.Configure(settings.FfmpegFolder);

        var r = new Recorder
        {
            Id = rec.Id, SourceId = source.Id, ChannelId = channel.Id, MaxStreams = source.MaxStreams,
            Url = channel.StreamUrl, UserAgent = source.UserAgent,
            WorkDir = work, Until = rec.RecordUntilUtc,
        };
        // If a recorder for this id already exists, the database entry is left as it is.
        if (!_recorders.TryAdd(rec.Id, r)) return;
        rec.State = RecordingState.Recording;
        // ??= keeps the first start time when a recording is resumed after a restart.
        rec.StartedAtUtc ??= DateTime.UtcNow;
        // Clears "live_busy" left by earlier attempts.
        rec.Error = null;
        StartPart(r);
        log.LogInformation("Recording {Title} on {Channel} until {Until:HH:mm} UTC", rec.Title, rec.ChannelName, r.Until);
    }

    private static void Fail(Recording rec, string error)
    {
        rec.State = RecordingState.Failed;
        rec.Error = error;
        rec.FinishedAtUtc = DateTime.UtcNow;
    }

    /// <summary>The parts of one recording, in the order they were taken.</summary>
    private static List<string> Parts(string workDir, Guid id)
        => Directory.Exists(workDir)
            ? Directory.EnumerateFiles(workDir, $"{id:N}.*.ts")
                .OrderBy(f => int.TryParse(Path.GetFileNameWithoutExtension(f).Split('.').Last(), out var n) ? n : 0).ToList()
            : [];

    /// <summary>
    /// Starts (or restarts) ffmpeg for one more part of a programme. Each start writes a new
    /// numbered part, so what was recorded before a reconnect is kept.
    /// </summary>
    private void StartPart(Recorder r)
    {
        Unhook(r);
        // Sharing a live session on the channel is tried first. Only when the provider has no
        // stream to spare is the second kind of borrowing tried before giving up.
        var hasFreeStream = r.MaxStreams <= 0 || live.StreamsFor(r.SourceId) < r.MaxStreams;
        var claimed = live.Borrow(r.ChannelId, true)
            ?? (!hasFreeStream ? live.Borrow(r.ChannelId, false) : null);
        string url;
        if (claimed is { } got)
        {
            r.Borrowed = got;
            url = got.PlaylistPath;
        }
        else if (hasFreeStream)
        {
            // A stream of its own, counted against the provider's limit.
            registry.Add(r.Id, r.SourceId);
            url = r.Url;
        }
        else
        {
            // Every stream is in use and there is no session to share, so it is tried again shortly.
            r.LastError = "live_busy";
            r.RetryAtUtc = DateTime.UtcNow.AddSeconds(10);
            return;
        }
        // The part number is the count of parts already on disk plus one, empty ones included.
        // After parts 1 and 2 it writes part 3, so earlier parts are never overwritten.
        var part = Parts(r.WorkDir, r.Id).Count + 1;
        var output = Path.Combine(r.WorkDir, $"{r.Id:N}.{part}.ts");
        var psi = new ProcessStartInfo(tools.FfmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardInput = true,
            WorkingDirectory = r.WorkDir,
        };
        foreach (var a in RecordArguments(url, r.UserAgent, output)) psi.ArgumentList.Add(a);
        try
        {
            var p = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
            p.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    r.LastError = e.Data.Length > 300 ? e.Data[..300] : e.Data;
            };
            p.BeginErrorReadLine();
            r.Process = p;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            r.LastError = ex.Message;
            r.RetryAtUtc = DateTime.UtcNow.AddSeconds(30); // Missing ffmpeg will not appear on its own for a while.
        }
    }

    /// <summary>Gives back whatever the recording was holding and forgets the claim, so the next part or the next checks can start.</summary>
    private void Unhook(Recorder r)
    {
        registry.Remove(r.Id);
        if (r.Borrowed is { } b)
        {
            live.Release(b.SessionId, b.Key);
            // Borrowed is cleared so the session is released only once, even when Unhook runs
            // again.
            r.Borrowed = null;
        }
    }

    /// <summary>
    /// Copies the stream without re-encoding into an MPEG-TS part. The part runs until it is
    /// stopped or its input ends.
    /// </summary>
    internal static List<string> RecordArguments(string url, string userAgent, string output)
    {
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-y",
            "-protocol_whitelist", ProtocolWhitelist,
            // Broadcast streams arrive with gaps and broken packets; timestamps are filled in and
            // broken packets dropped rather than stopping the copy.
            "-fflags", "+genpts+discardcorrupt" };
        // The reconnect and user-agent options are HTTP options, so other protocols get neither.
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Short HTTP dropouts are reconnected within the same part; a stream that stays down
            // ends the part.
            args.AddRange(["-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_on_network_error", "1",
                "-reconnect_delay_max", "5", "-rw_timeout", "15000000"]);
            if (!string.IsNullOrWhiteSpace(userAgent)) args.AddRange(["-user_agent", userAgent]);
        }
        args.AddRange(["-i", url,
            "-map", "0:v:0?", "-map", "0:a?", "-sn", "-dn",
            "-c", "copy",
            // Room for packets that arrive out of step between the streams.
            "-max_muxing_queue_size", "4096",
            "-f", "mpegts", output]);
        return args;
    }

    /// <summary>
    /// Joins parts into the Matroska file that is kept, still a copy. One part is read directly;
    /// more than one is read through ffmpeg's concat demuxer with a list file.
    /// </summary>
    internal static List<string> JoinArguments(IReadOnlyList<string> parts, string listFile, string output)
    {
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "error", "-y",
            // The parts each have their own timestamps, so they are generated again.
            "-fflags", "+genpts+igndts" };
        if (parts.Count == 1) args.AddRange(["-i", parts[0]]);
        else args.AddRange(["-f", "concat", "-safe", "0", "-i", listFile]);
        args.AddRange(["-map", "0:v?", "-map", "0:a?", "-c", "copy",
            "-avoid_negative_ts", "make_zero", "-f", "matroska", output]);
        return args;
    }

    /// <summary>
    /// Asks ffmpeg to stop by sending it 'q' on its input, so everything received so far is written
    /// out cleanly, and kills it if it does not manage that within a few seconds.
    /// </summary>
    private static async Task StopProcessAsync(Recorder r)
    {
        var p = r.Process;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                await p.StandardInput.WriteAsync('q');
                await p.StandardInput.FlushAsync();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await p.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException) { p.Kill(entireProcessTree: true); }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception) { }
        finally
        {
            p.Dispose();
            r.Process = null;
        }
    }

    /// <summary>Joins the recorded parts and puts them into the library, or records what went wrong.</summary>
    private async Task FinishAsync(Guid id, string root, RecordingSettings settings, CancellationToken ct)
    {
        // Only the caller that removes the recorder stops it. A recording resumed after a restart
        // has none.
        if (_recorders.TryRemove(id, out var recorder))
        {
            await StopProcessAsync(recorder);
            Unhook(recorder);
        }
        // The parts stay in the work folder the recorder was started with.
        var work = recorder?.WorkDir ?? Path.Combine(root, WorkFolder);
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var rec = await db.Recordings.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (rec == null) return;
        // Set first and turned into Failed by the catch on any error. A recording deleted while it recorded
        // stays Cancelled: the finally removes its parts, and nothing is joined or scanned.
        var cancelled = rec.State == RecordingState.Cancelled;
        if (!cancelled) rec.State = RecordingState.Completed;
        try
        {
            if (cancelled) return;
            // Empty parts, such as a reconnect that received nothing, are left out of the join.
            var parts = Parts(work, id).Where(f => new FileInfo(f).Length > 0).ToList();
            if (parts.Count == 0) throw new InvalidOperationException("no_data");
            // The "Recordings" library is of Kind Shows, whose scan reads the first folder as the show and
            // needs a season and episode number: "Title/Season YYYY/Title - SYYYYEnn (date).mkv", the
            // number being the next free one.
            var output = RecordingNames.FilePath(root, rec.Title, rec.StartUtc.ToLocalTime());
            var folder = Path.GetDirectoryName(output)!;
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(output);
            var code = 0;
            if (parts.Count == 1)
            {
                code = (await FfmpegTools.RunAsync(tools.FfmpegPath, JoinArguments(parts, "", output), JoinTimeout, ct)).ExitCode;
            }
            else
            {
                var list = Path.Combine(folder, name + ".txt");
                // Each part path is put in single quotes for the concat list, and a quote inside a
                // path is written as '\'' (close, escaped quote, reopen). For example, O'Neil
                // becomes 'O'\''Neil'.
                await File.WriteAllLinesAsync(list, parts.Select(p => "file '" + p.Replace("'", "'\\''") + "'"), ct);
                try { code = (await FfmpegTools.RunAsync(tools.FfmpegPath, JoinArguments(parts, list, output), JoinTimeout, ct)).ExitCode; }
                finally { DeleteFile(list); }
            }
            if (code != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                throw new InvalidOperationException("no_data");

            rec.FilePath = output;
            rec.SizeBytes = new FileInfo(output).Length;
            // Saved before the scan is queued, so LinkItemsAsync can find the file path.
            await db.SaveChangesAsync(ct);
            scanner.Enqueue(await EnsureLibraryAsync(db, scope.ServiceProvider.GetRequiredService<SettingsService>(), root, ct));
            log.LogInformation("Recording {Title} finished ({Mb:0} MB)", rec.Title, rec.SizeBytes / 1048576d);
        }
        catch (Exception ex)
        {
            rec.State = RecordingState.Failed;
            rec.Error = ex.Message;
            // Written directly, bypassing the change tracker, so the failure is stored even when
            // the tracked save cannot complete.
            await db.Recordings.Where(r => r.Id == id)
                .ExecuteUpdateAsync(u => u.SetProperty(r => r.State, RecordingState.Failed).SetProperty(r => r.Error, ex.Message));
            log.LogWarning(ex, "Saving recording {Id} failed", id);
        }
        finally
        {
            _finishing.TryRemove(id, out _);
            // The parts are not needed once they are joined, or once joining has failed.
            Delete(Parts(work, id));
            await db.SaveChangesAsync(ct);
        }
    }

    private static void Delete(IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            try { File.Delete(f); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Creates the recordings library on first use and adds the folder if it was changed to a new one.</summary>
    public static async Task<Guid> EnsureLibraryAsync(MarqueeDb db, SettingsService settingsService, string root, CancellationToken ct)
    {
        var settings = await settingsService.GetAsync<RecordingSettings>(ct);
        if (settings.LibraryId is { } existing)
        {
            var lib = await db.Libraries.FirstOrDefaultAsync(l => l.Id == existing, ct);
            if (lib != null)
            {
                // Folders are compared ignoring case, and a new one is added to the existing ones.
                if (!lib.Folders.Contains(root, StringComparer.OrdinalIgnoreCase)) { lib.Folders = [.. lib.Folders, root]; await db.SaveChangesAsync(ct); }
                return lib.Id;
            }
        }
        // Reached when no library is set or the stored one no longer exists.
        var created = new Library
        {
            Name = "Recordings", Kind = LibraryKind.Shows,
            Folders = [root],
            // Programme guide information comes from the recording, not the internet.
            FetchMetadata = false, FetchSubtitles = false,
            SortOrder = (await db.Libraries.MaxAsync(l => (int?)l.SortOrder, ct) ?? 0) + 1,
        };
        db.Libraries.Add(created);
        await db.SaveChangesAsync(ct);
        settings.LibraryId = created.Id;
        await settingsService.SaveAsync(settings, ct);
        return created.Id;
    }

    /// <summary>
    /// Joins finished recordings to the media items the library scan creates for them, once the scan
    /// has found them, and gives those items the programme information instead of a file name.
    /// </summary>
    private static async Task LinkItemsAsync(MarqueeDb db, CancellationToken ct)
    {
        var recordings = await db.Recordings
            .Where(r => r.State == RecordingState.Completed && r.ItemId == null && r.FilePath != null).ToListAsync(ct);
        if (recordings.Count == 0) return;
        var pathList = recordings.Select(r => r.FilePath).ToList();
        var files = await db.Files.AsNoTracking().Where(f => pathList.Contains(f.Path)).ToListAsync(ct);
        foreach (var rec in recordings)
        {
            var file = files.FirstOrDefault(f => f.Path == rec.FilePath);
            if (file is null) continue;
            var item = await db.Items.FirstOrDefaultAsync(i => i.Id == file.ItemId, ct);
            if (item is null) continue;
            item.Title = string.IsNullOrWhiteSpace(rec.SubTitle) ? rec.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : rec.SubTitle;
            item.Overview = rec.Description;
            item.ReleaseDate = DateOnly.FromDateTime(rec.StartUtc.ToLocalTime());
            // Uses the guide times, not the padded ones: 20:00 to 20:45 gives 45 minutes, however
            // long the recording ran.
            item.RuntimeMinutes = (int)Math.Round((rec.EndUtc - rec.StartUtc).TotalMinutes);
            if (!string.IsNullOrWhiteSpace(rec.Category)) item.Genres = [rec.Category];
            item.MetadataState = MetadataState.Locked;
            // A show without a description of its own takes one from a recording made by hand.
            if (item.ShowId is { } showId)
            {
                var show = await db.Items.FirstOrDefaultAsync(i => i.Id == showId, ct);
                // Only recordings made by hand (RuleId null) fill a show's empty overview.
                if (show is { Overview: null } && rec.RuleId == null && !string.IsNullOrWhiteSpace(rec.Description))
                    show.Overview = rec.Description;
            }
            rec.ItemId = item.Id;
        }
        await db.SaveChangesAsync(ct);
    }

    private async Task CleanUpAsync(MarqueeDb db, RecordingSettings settings, CancellationToken ct)
    {
        var completed = await db.Recordings.Where(r => r.State == RecordingState.Completed).ToListAsync(ct);
        // A file that has been moved or deleted in the file manager is no programme at all any
        // more; removing the record stops it being listed for something that cannot be played.
        var gone = completed.Where(r => r.FilePath == null || !File.Exists(r.FilePath)).ToList();
        db.Recordings.RemoveRange(gone);
        completed = completed.Except(gone).ToList();
        // Rules may keep only the newest few of a programme; the age and size limits apply to all.
        var keep = await db.RecordingRules.AsNoTracking().Where(r => r.KeepLatest > 0).ToDictionaryAsync(r => r.Id, r => r.KeepLatest, ct);
        // MaxGb is converted to bytes: 100 becomes 107,374,182,400.
        var remove = RecordingRules.ToRemove(completed, keep, settings.KeepDays, settings.MaxGb * 1024L * 1024L * 1024L, DateTime.UtcNow);
        foreach (var rec in remove)
        {
            DeleteFile(rec.FilePath);
            db.Recordings.Remove(rec);
            log.LogInformation("Recording {Title} of {Start:yyyy-MM-dd} removed by the clean-up", rec.Title, rec.StartUtc);
        }
        // Partial files from recordings that did not finish, so a crash does not leave them forever.
        var work = Path.Combine(FolderOf(settings, paths), WorkFolder);
        if (Directory.Exists(work))
        {
            var open = await db.Recordings.Where(r => r.State == RecordingState.Recording).Select(r => r.Id).ToListAsync(ct);
            // Work files older than six hours are removed unless their name starts with the id of
            // a recording still in progress, in the same "N" format as the part names.
            Delete(Directory.EnumerateFiles(work).Where(f =>
                File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-6) && !open.Any(id =>
                    Path.GetFileName(f).StartsWith(id.ToString("N", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))).ToList());
        }
        // Failed and cancelled entries are dropped a week after their end.
        await db.Recordings.Where(r =>
            (r.State == RecordingState.Failed || r.State == RecordingState.Cancelled) && r.EndUtc < DateTime.UtcNow.AddDays(-7)).ExecuteDeleteAsync(ct);
        await db.SaveChangesAsync(ct);
        // Rescans so deleted files leave the library.
        if (remove.Count > 0 && settings.LibraryId is { } lib) scanner.Enqueue(lib);
    }

    /// <summary>Remove a recording file and the folders left empty behind it, when that is all that is in them.</summary>
    public static void DeleteFile(string? path)
    {
        if (path is null) return;
        try
        {
            File.Delete(path);
            // Programmes of the same channel and day share a folder.
            var dir = Path.GetDirectoryName(path);
            // Empty folders are removed at most two levels up: first the day folder, then the
            // channel folder, each only when nothing is left in it.
            for (var i = 0; i < 2 && dir is not null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); i++, dir = Path.GetDirectoryName(dir))
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One programme being recorded, with the ffmpeg process writing its current part.</summary>
    private sealed class Recorder
    {
        public required Guid Id { get; init; }
        public required Guid SourceId { get; init; }
        public required Guid ChannelId { get; init; }
        /// <summary>
        /// 0 or less means the provider has no stream limit.
        /// </summary>
        public int MaxStreams { get; init; }
        public required string Url { get; init; }
        /// <summary>The live session this part shares, when it shares one.</summary>
        public (Guid SessionId, string Key, string PlaylistPath)? Borrowed { get; set; }
        public string? UserAgent { get; init; }
        public required string WorkDir { get; init; }
        /// <summary>When recording stops; can be moved while it is recording.</summary>
        public DateTime Until { get; set; }
        public Process? Process { get; set; }
        public string? LastError { get; set; }
        public DateTime RetryAtUtc { get; set; }
        public bool Finishing { get; set; }
    }
}
