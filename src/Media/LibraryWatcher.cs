using System.Collections.Concurrent;

using Marquee.Server.Data;

using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

/// <summary>
/// Watches the folders of every library but podcasts with the file system. Anything that lands in one of
/// those folders (a file copied in, a rename, a delete) gets its library scanned once the library has
/// been quiet for half a minute, the quiet period being the point: a copy is usually many writes long, and a
/// library that's halfway arrived isn't worth the scan it'd cost.
///
/// Network folders are connected before they're watched, and the scheduled scanner is still the
/// backstop for anything this misses: network shares and overflowed buffers in particular.
/// </summary>
public sealed class LibraryWatcher(
    IServiceScopeFactory scopes,
    LibraryScanner scanner,
    NetworkShareConnector shares,
    ILogger<LibraryWatcher> logger) : BackgroundService
{
    // How long a library has to stay quiet before it's scanned: long enough to get through a copy or
    // a burst of saves, short enough that what lands is on the shelf before anyone misses it.
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, (Guid Library, FileSystemWatcher Watcher)> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Library id → time of its latest counted change. Each change overwrites the time, so the
    /// quiet period restarts with every write.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _dirty = new();

    /// <summary>The folder list changed: set it up again rather than waiting for the sync tick.</summary>
    public void Refresh() => _refresh = true;

    /// <summary>
    /// Starts true so the first pass sets up watchers at once. Volatile because Refresh and the
    /// watchers' Error handlers set it from other threads.
    /// </summary>
    private volatile bool _refresh = true;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var lastSync = DateTime.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The five-minute resync also retries folders that were missing, unconnected or
                // unwatchable last time, since those never reach _watchers.
                if (_refresh || DateTime.UtcNow - lastSync > TimeSpan.FromMinutes(5))
                {
                    // Cleared before the sync, so a Refresh that arrives during it still causes
                    // another pass.
                    _refresh = false;
                    lastSync = DateTime.UtcNow;
                    await SyncWatchersAsync(stoppingToken);
                }

                foreach (var (library, queued) in _dirty)
                {
                    if (DateTime.UtcNow - queued < Quiet) continue;
                    // Removed before enqueueing, so a change that comes in after this starts a
                    // fresh quiet period and a later scan of its own.
                    if (!_dirty.TryRemove(library, out _)) continue;

                    logger.LogInformation("Changes in library {Library}, scanning", library);
                    scanner.Enqueue(library);
                }

                // Polling every 5 seconds means a scan starts 30 to 35 seconds after the last
                // change.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Folder watcher error");
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }

        foreach (var (_, watcher) in _watchers.Values)
        {
            watcher.Dispose();
        }
    }

    private async Task SyncWatchersAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();

        // folder → library.
        List<Library> libraries = await db.Libraries
            .AsNoTracking()
            .Where(l => l.Kind != LibraryKind.Podcasts)
            .ToListAsync(ct);
        // A folder listed by more than one library goes to the first library returned. Paths are
        // compared without regard to case.
        var wanted = libraries
            .SelectMany(l => l.Folders.Select(f => (Folder: f, Library: l.Id)))
            .GroupBy(x => x.Folder, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Library, StringComparer.OrdinalIgnoreCase);

        // Folders no longer wanted, or now belonging to another library: stop watching them.
        foreach (var folder in _watchers.Keys.Where(k => !wanted.ContainsKey(k) || _watchers[k].Library != wanted[k]).ToList())
        {
            if (_watchers.TryRemove(folder, out var old)) old.Watcher.Dispose();
        }

        foreach (var (folder, library) in wanted)
        {
            // Existing watchers for the same folder and library are kept, not recreated.
            if (_watchers.ContainsKey(folder)) continue;

            // Connected first: a share isn't visible to Directory.Exists until then. A missing
            // folder is skipped and tried again at the next sync.
            await shares.EnsureConnectedAsync(folder, ct);
            if (!Directory.Exists(folder)) continue;

            FileSystemWatcher watcher;
            try
            {
                watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    // Bigger than the default 8KB: a batch move inside the watched tree can otherwise
                    // spill the internal buffer, which is handled below but doesn't tell us *what* changed.
                    InternalBufferSize = 65536,
                };
                // One handler covers create, delete and change. For renames, FullPath is the new
                // name.
                FileSystemEventHandler changed = (_, e) => OnChange(library, e.FullPath);
                watcher.Created += changed;
                watcher.Deleted += changed;
                watcher.Changed += changed;
                watcher.Renamed += (_, e) => OnChange(library, e.FullPath);
                watcher.Error += (_, e) =>
                {
                    // The buffer overflowed or the watch died: don't know exactly what changed, so
                    // scan the whole library and drop the watcher so we re-create it next pass.
                    logger.LogInformation("Watcher for {Folder} reported {Error}; rescanning", folder, e.GetException().Message);
                    _dirty[library] = DateTime.UtcNow;
                    // Dropping the watcher from _watchers is what lets the next sync rebuild it.
                    // The refresh flag makes that happen on the next tick.
                    if (_watchers.TryRemove(folder, out var old)) old.Watcher.Dispose();
                    _refresh = true;
                };
                // Turned on only after every handler is attached.
                watcher.EnableRaisingEvents = true;
            }
            // FileSystemWatcher throws here on folders it can't watch (network shares that didn't
            // mount, broken permissions) rather than failing later; those get scanned on a timer.
            catch (Exception exception) when (exception is IOException or ArgumentException or PlatformNotSupportedException)
            {
                logger.LogInformation("Can't watch {Folder}: {Error}. It is still scanned periodically.", folder, exception.Message);
                continue;
            }

            // Stored only once it's running, so a folder that threw is retried at every sync.
            _watchers[folder] = (library, watcher);
        }
    }

    private void OnChange(Guid library, string path)
    {
        // Paths without an extension (folders, mostly) always count; files only when they're
        // video or subtitles.
        var extension = Path.GetExtension(path);
        // A folder whose name contains a dot has an extension and is judged by it like a file.
        if (extension.Length != 0 && !MediaExtensions.Video.Contains(extension) && !MediaExtensions.Subtitle.Contains(extension))
        {
            return;
        }

        // Overwrite, not add: this pushes the library's scan back by another Quiet.
        _dirty[library] = DateTime.UtcNow;
    }
}
