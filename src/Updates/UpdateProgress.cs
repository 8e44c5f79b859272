using System.Text.Json;

using Marquee.Server.Infrastructure;

namespace Marquee.Server.Updates;

/// <summary>One consistent read of where we are and what the last run did.</summary>
public sealed record UpdateProgressState(
    UpdatePhase Phase,
    string? FromVersion,
    string? ToVersion,
    long BytesDone,
    long? BytesTotal,
    string? Error,
    UpdatePhase? FailedAt,
    DateTime? StartedAtUtc,
    UpdateOutcome? Last);

/// <summary>
/// The state of the update that is being installed, and the outcome of the last one. The handoff
/// marker and the outcome are kept in <c>pending.json</c> and <c>last-update.json</c> under the
/// updates folder, where a restarted server can reach them.
///
/// <para>Writes are best-effort. A full disk must not turn into "the server did not restart", and
/// nothing reading the files may rely on them being well-formed.</para>
/// </summary>
public sealed class UpdateProgress(AppPaths paths, ILogger<UpdateProgress> logger)
{
    /// <summary>Web defaults: camel-case names, case-insensitive reads.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Lock _lock = new();
    private UpdatePhase _phase;
    private string? _from;
    private string? _to;
    private long _done;
    private long? _total;
    private string? _error;
    private UpdatePhase? _failedAt;
    private DateTime? _started;
    private UpdateOutcome? _last;
    private bool _loaded;

    /// <summary>The handoff marker: written before installing, read after the restart.</summary>
    private string PendingFile => Path.Combine(paths.Updates, "pending.json");

    /// <summary>Outlives <see cref="PendingFile"/>: the outcome kept until it is dismissed.</summary>
    private string LastFile => Path.Combine(paths.Updates, "last-update.json");

    /// <summary>True while an apply is checking, downloading or installing.</summary>
    public bool Busy { get { lock (_lock) return _phase is not UpdatePhase.Idle and not UpdatePhase.Failed; } }

    /// <summary>One consistent read.</summary>
    public UpdateProgressState Snapshot()
    {
        lock (_lock)
        {
            LoadLast();
            return new UpdateProgressState(_phase, _from, _to, _done, _total, _error, _failedAt, _started, _last);
        }
    }

    /// <summary>
    /// A new apply, from the top. Resets the attempt: a retry after a failure must not inherit the
    /// failure's byte counter or its clock, and a new target is a new attempt.
    /// </summary>
    public void Begin(string from, string to)
    {
        lock (_lock)
        {
            _phase = UpdatePhase.Checking;
            _from = from;
            _to = to;
            _done = 0;
            _total = null;
            _error = null;
            _failedAt = null;
            _started = DateTime.UtcNow;
        }
    }

    /// <summary>A phase boundary. <paramref name="to"/> is for when the target is only known once checking has run.</summary>
    public void Set(UpdatePhase phase, string? to = null)
    {
        // A null target keeps the one already set, so later phase changes need not repeat it.
        lock (_lock) { _phase = phase; _to = to ?? _to; }
    }

    /// <summary>Download progress; <paramref name="total"/> is null when the size is unknown.</summary>
    public void Bytes(long done, long? total)
    {
        // Both values overwrite the previous ones: done is a running count, not an increment, and
        // a null total clears any size reported earlier.
        lock (_lock) { _done = done; _total = total; }
    }

    /// <summary>Records the failure and the phase it happened in.</summary>
    public void Fail(string error)
    {
        // A second failure keeps the phase where the first one happened, since the current phase
        // is already Failed by then; only the error text is replaced.
        lock (_lock) { _failedAt = _phase is UpdatePhase.Failed ? _failedAt : _phase; _phase = UpdatePhase.Failed; _error = error; }
    }

    /// <summary>
    /// Writes the handoff marker. Reuses the in-memory start time so the recorded duration covers
    /// the download, not just the install.
    /// </summary>
    public void MarkInstalling()
    {
        // The write happens under the lock, so the marker matches the fields it copies.
        lock (_lock)
        {
            _phase = UpdatePhase.Installing;
            try
            {
                Directory.CreateDirectory(paths.Updates);
                // Without a prior Begin, this falls back to the running version and the current
                // time as the start.
                var pending = new Pending(_from ?? AppVersion.Current, _to ?? "", _started ?? DateTime.UtcNow);
                File.WriteAllText(PendingFile, JsonSerializer.Serialize(pending, Json));
            }
            catch (IOException ex) { logger.LogWarning(ex, "Could not write {File}", PendingFile); }
        }
    }

    /// <summary>
    /// Runs at startup. Decides "updated" or "failed" by <i>comparing versions</i>: the running
    /// version itself is the witness of whether the install took.
    /// </summary>
    public void CompletePendingAtStartup()
    {
        // No marker means no install was handed over, so there is nothing to record.
        if (!File.Exists(PendingFile)) return;

        Pending? pending;
        try
        {
            pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile), Json);
            // The marker is deleted only after a successful read, so the outcome is recorded at
            // most once. An unreadable marker stays and is read again on the next startup.
            File.Delete(PendingFile);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { logger.LogWarning(ex, "Could not read {File}", PendingFile); return; }
        // A marker holding JSON null has already been deleted here and yields no outcome.
        if (pending is null) return;

        // The running version may carry a "+<metadata>" suffix, so strip it before comparing.
        var ok = string.Equals(AppVersion.Current.Split('+')[0], pending.ToVersion, StringComparison.OrdinalIgnoreCase);
        // The log tail is only kept on the failure path.
        var outcome = new UpdateOutcome(
            pending.FromVersion,
            pending.ToVersion,
            ok,
            pending.StartedAtUtc,
            DateTime.UtcNow,
            ok ? null : $"Still on {AppVersion.Current.Split('+')[0]} after installing {pending.ToVersion}.",
            ok ? null : LogTail(Path.Combine(paths.Logs, $"update-{pending.ToVersion}.log")));

        // Setting _loaded stops a later LoadLast from replacing this outcome with the file on
        // disk, even when Save could not write it.
        lock (_lock) { _last = outcome; _loaded = true; Save(outcome); }

        if (ok) logger.LogInformation("Updated from {From} to {To}", pending.FromVersion, pending.ToVersion);
        else logger.LogWarning("Update to {To} did not complete; still on {Current}", pending.ToVersion, AppVersion.Current.Split('+')[0]);
    }

    /// <summary>Clears a past outcome — and a finished failure.</summary>
    public void Dismiss()
    {
        lock (_lock)
        {
            // Marks the outcome as loaded, so a file that could not be deleted is not read back on
            // the next Snapshot.
            _last = null; _loaded = true;
            if (_phase is UpdatePhase.Failed) { _phase = UpdatePhase.Idle; _error = null; }
            try { File.Delete(LastFile); } catch (IOException) { }
        }
    }

    /// <summary>The last non-blank lines of the update log. Null when the log is gone.</summary>
    public static List<string>? LogTail(string path, int lines = 15)
    {
        try
        {
            // Whitespace-only lines are skipped, and a shorter log returns all of its lines. A
            // file removed after the Exists check throws FileNotFoundException, which is an
            // IOException, so the result is null.
            return File.Exists(path) ? [.. File.ReadLines(path).Where(l => l.Trim().Length > 0).TakeLast(lines)] : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The caller must hold _lock. The file is read at most once per process, and a failed read is
    /// not retried.
    /// </summary>
    private void LoadLast()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(LastFile)) _last = JsonSerializer.Deserialize<UpdateOutcome>(File.ReadAllText(LastFile), Json);
        }
        // Cosmetic — the update itself did not fail, only whether we can remember it did.
        catch (Exception ex) when (ex is IOException or JsonException) { logger.LogDebug(ex, "Could not read {File}", LastFile); }
    }

    private void Save(UpdateOutcome outcome)
    {
        try
        {
            Directory.CreateDirectory(paths.Updates);
            File.WriteAllText(LastFile, JsonSerializer.Serialize(outcome, Json));
        }
        // Best-effort: a full disk must not fail the startup path.
        catch (IOException ex) { logger.LogWarning(ex, "Could not write {File}", LastFile); }
    }

    /// <summary>The marker handed from the old build to the new one across the restart.</summary>
    private sealed record Pending(string FromVersion, string ToVersion, DateTime StartedAtUtc);
}
