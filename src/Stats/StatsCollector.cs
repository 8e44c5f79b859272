/*
 * Runs as a hosted background loop that reads CPU, memory, GPU, network and playback counts on a
 * timer, keeps a rolling window for the live panel, and writes per-minute and per-hour averages to
 * the database. Each tick builds one LivePoint and appends it under a lock to two shared buffers:
 * the bounded live window and the current minute's batch. When the wall-clock minute changes,
 * StoreAsync drains the batch into one averaged row, builds the hour row when minute 59 is stored,
 * and at most hourly prunes old rows and logins.
 */
using System.Diagnostics;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Stats;

// One cross-section of the server: total CPU, RAM, GPU and bandwidth.
public sealed record LivePoint(
    DateTime At, double Cpu, double Ram, double ProcessRamMb,
    double? Gpu, double? Encoder, double NetOut, double NetIn, double Stream,
    int Viewers, int Transcodes);

// Samples the machine every two seconds for the live panel and folds the same
// readings into the history: a point per minute, and after the last minute of
// an hour, that hour's point.
public sealed class StatsCollector(IServiceScopeFactory scopes,
    SystemMetrics metrics, TrafficCounter traffic, Playback.NowPlaying nowPlaying,
    Playback.StreamSessionManager sessions, Live.LiveSessionManager live,
    ILogger<StatsCollector> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan KeepMinutes = TimeSpan.FromDays(14);
    private static readonly TimeSpan KeepHours = TimeSpan.FromDays(730);
    private const int LivePoints = 150;    // the last five minutes

    private readonly Lock _lock = new();
    /// <summary>
    /// Bounded to LivePoints entries by dropping the oldest after each append; read only through
    /// Live(), which returns a copy under the lock.
    /// </summary>
    private readonly LinkedList<LivePoint> _live = [];
    /// <summary>
    /// Collects every point since the last store; StoreAsync swaps it out and clears it.
    /// </summary>
    private readonly List<LivePoint> _minute = [];
    /// <summary>
    /// Starts at MinValue so the first stored minute also runs a cleanup.
    /// </summary>
    private DateTime _lastCleanup = DateTime.MinValue;

    /// <summary>
    /// Refreshed on every tick from the second value returned by metrics.Memory().
    /// </summary>
    public double TotalRamMb { get; private set; }

    public IReadOnlyList<LivePoint> Live()
    {
        using (_lock.EnterScope()) return [.. _live];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        metrics.CpuPercent();                       // prime the counters
        traffic.Take();
        var last = Stopwatch.GetTimestamp();
        var minute = Truncate(DateTime.UtcNow, TimeSpan.FromMinutes(1));

        using var timer = new PeriodicTimer(Interval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var now = Stopwatch.GetTimestamp();
                var (ram, totalRam) = metrics.Memory();
                TotalRamMb = totalRam;
                // Floors the divisor at half a second so a near-zero gap cannot inflate rates;
                // e.g. 1,000,000 bytes over 2 s gives 1,000,000 × 8 / 2 / 1,000,000 = 4 Mbps.
                var seconds = Math.Max(0.5, Stopwatch.GetElapsedTime(last, now).TotalSeconds);
                last = now;

                var (tx, rx, bytesStream) = traffic.Take();
                var netOut = tx * 8.0 / seconds / 1_000_000;
                var netIn = rx * 8.0 / seconds / 1_000_000;
                var gpu = await metrics.GpuAsync(stoppingToken);
                // Disposed each tick; its working set is reported in MB by dividing by 1,048,576.
                using var self = Process.GetCurrentProcess();

                var point = new LivePoint(DateTime.UtcNow, Math.Round(metrics.CpuPercent(), 1),
                    Math.Round(ram, 1), Math.Round(self.WorkingSet64 / 1048576.0),
                    gpu?.Gpu, gpu?.Encoder, Math.Round(netOut, 2), Math.Round(netIn, 2),
                    Math.Round(bytesStream * 8.0 / seconds / 1_000_000, 2),
                    nowPlaying.Current().Count, sessions.ActiveTranscodes + live.ActiveTranscodes);

                using (_lock.EnterScope())
                {
                    _live.AddLast(point);
                    while (_live.Count > LivePoints) _live.RemoveFirst();
                    // The sample that first lands in a new minute is added here before the store
                    // below, so it is averaged into the minute being stored.
                    _minute.Add(point);
                }

                var currentMinute = Truncate(point.At, TimeSpan.FromMinutes(1));
                if (currentMinute > minute)
                {
                    // Passes the previous minute's start as the row time; minute only advances
                    // after the store completes.
                    await StoreAsync(minute, stoppingToken);
                    minute = currentMinute;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Statistics sample failed");
            }
        }
    }

    private async Task StoreAsync(DateTime minute, CancellationToken ct)
    {
        List<LivePoint> points;
        // Copying and clearing under the lock keeps the sampling loop from adding to the list
        // while it is drained.
        using (_lock.EnterScope()) { points = [.. _minute]; _minute.Clear(); }
        if (points.Count == 0) return;

        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        db.Samples.Add(Average(points, 1, minute));

        var hour = Truncate(minute, TimeSpan.FromHours(1));
        if (minute.Minute == 59)
        {
            // Saving first makes the just-added minute 59 row part of the query below.
            await db.SaveChangesAsync(ct);
            var minutes = await db.Samples.AsNoTracking()
                .Where(s => s.Bucket == 1 && s.AtUtc >= hour && s.AtUtc < hour.AddHours(1))
                .ToListAsync(ct);
            // The existence check keeps a second store of the same minute 59 from inserting a
            // duplicate hour row.
            if (minutes.Count > 0 && !await db.Samples.AnyAsync(
                s => s.Bucket == 60 && s.AtUtc == hour, ct))
                db.Samples.Add(new ServerSample
                {
                    Bucket = 60, AtUtc = hour,
                    CpuPercent = minutes.Average(s => s.CpuPercent),
                    RamPercent = minutes.Average(s => s.RamPercent),
                    ProcessRamMb = minutes.Average(s => s.ProcessRamMb),
                    GpuPercent = minutes.Average(s => s.GpuPercent),
                    EncoderPercent = minutes.Average(s => s.EncoderPercent),
                    NetOutMbps = minutes.Average(s => s.NetOutMbps),
                    NetInMbps = minutes.Average(s => s.NetInMbps),
                    StreamMbps = minutes.Average(s => s.StreamMbps),
                    Viewers = minutes.Max(s => s.Viewers),
                    Transcodes = minutes.Max(s => s.Transcodes),
                });
        }
        await db.SaveChangesAsync(ct);

        // Cleanup runs at most once per hour, piggybacking on a minute store.
        if (DateTime.UtcNow - _lastCleanup > TimeSpan.FromHours(1))
        {
            _lastCleanup = DateTime.UtcNow;
            var minuteCutoff = DateTime.UtcNow - KeepMinutes;
            var hourCutoff = DateTime.UtcNow - KeepHours;
            await db.Samples.Where(s => s.Bucket == 1 && s.AtUtc < minuteCutoff
                                        || s.Bucket == 60 && s.AtUtc < hourCutoff)
                .ExecuteDeleteAsync(ct);
            var loginCutoff = DateTime.UtcNow - Auth.LoginLog.Keep;
            await db.Logins.Where(l => l.AtUtc < loginCutoff).ExecuteDeleteAsync(ct);
        }
    }

    /// <summary>
    /// Averages the gauges and takes the maximum of Viewers and Transcodes, so the row shows the
    /// peak. Nullable GPU values average over non-null entries only, e.g. 10, null, 20 gives 15;
    /// when every entry is null the Any check yields null.
    /// </summary>
    internal static ServerSample Average(List<LivePoint> p, int bucket, DateTime at) => new()
    {
        Bucket = bucket, AtUtc = at,
        CpuPercent = Math.Round(p.Average(x => x.Cpu), 1),
        RamPercent = Math.Round(p.Average(x => x.Ram), 1),
        ProcessRamMb = Math.Round(p.Average(x => x.ProcessRamMb)),
        GpuPercent = p.Any(x => x.Gpu is not null) ? Math.Round(p.Average(x => x.Gpu)!.Value, 1) : null,
        EncoderPercent = p.Any(x => x.Encoder is not null) ? Math.Round(p.Average(x => x.Encoder)!.Value, 1) : null,
        NetOutMbps = Math.Round(p.Average(x => x.NetOut), 2),
        NetInMbps = Math.Round(p.Average(x => x.NetIn), 2),
        StreamMbps = Math.Round(p.Average(x => x.Stream), 2),
        Viewers = p.Max(x => x.Viewers),
        Transcodes = p.Max(x => x.Transcodes),
    };

    /// <summary>
    /// Drops the remainder of the ticks, e.g. 12:34:56 truncated to one minute is 12:34:00; the
    /// result is always marked UTC.
    /// </summary>
    private static DateTime Truncate(DateTime t, TimeSpan unit) =>
        new(t.Ticks - t.Ticks % unit.Ticks, DateTimeKind.Utc);
}
