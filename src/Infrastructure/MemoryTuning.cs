using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Marquee.Server.Settings;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// Applies <see cref="PerformanceSettings"/> to what is already running.
///
/// The three numbers used to be read once, when the launcher started the server, because that is when the
/// cache was allocated and the database was opened. Changing them meant going to a different program and
/// restarting it. Now they are settings like everything else, and SQLite picks up a new figure the next
/// time it opens a connection.
/// </summary>
public sealed class MemoryTuning : IDisposable
{
    /// <summary>SQLite accepts slightly less than 2 GiB of it; asking for more is silently capped.</summary>
    private const long MaxMmapBytes = 2_147_418_112;

    private PerformanceSettings settings = new();

    public MemoryTuning() => Apply(settings);

    public ArtworkCache Artwork { get; } = new();

    /// <summary>Incremented on every change; connections remember the last version they applied.</summary>
    public int Version { get; private set; }

    /// <summary>The PRAGMAs the next connection to open will run.</summary>
    public string Pragmas { get; private set; } = "";

    public PerformanceSettings Current => settings;

    public void Apply(PerformanceSettings value)
    {
        settings = value;
        // mmap_size 0 turns memory mapping off.
        long mmap = value.MemoryMappedDatabase ? MaxMmapBytes : 0;
        // A negative cache_size is read by SQLite as KiB rather than pages, so 128 MB becomes
        // -131072.
        Pragmas =
            $"PRAGMA cache_size=-{value.DatabaseCacheMb * 1024}; " +
            $"PRAGMA mmap_size={mmap}; " +
            "PRAGMA temp_store=MEMORY; PRAGMA synchronous=NORMAL;";
        // 1024L keeps the product in long. 16384 MB is 2^34 bytes, which overflows int.
        Artwork.Resize(value.ImageCacheMb * 1024L * 1024);
        Version++;
    }

    /// <summary>Where the memory is going, for the admin page. The GC never hands memory back to Windows
    /// unless pushed, so "Working set" above what we expect is evidence, not a leak.</summary>
    public object Status(AppPaths paths)
    {
        var gc = GC.GetGCMemoryInfo();
        // Process holds an OS handle, so it is disposed here.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return new
        {
            settings,
            availableMemory = gc.TotalAvailableMemoryBytes,
            workingSet = process.WorkingSet64,
            managedHeap = GC.GetTotalMemory(false),
            serverGarbageCollection = GCSettings.IsServerGC,
            is64Bit = Environment.Is64BitProcess,
            processors = Environment.ProcessorCount,
            database = System.IO.File.Exists(paths.Database) ? new System.IO.FileInfo(paths.Database).Length : 0L,
            artwork = Artwork.Stats(),
        };
    }

    public void Dispose() => Artwork.Dispose();
}

/// <summary>
/// Gives every SQLite connection the current cache and mapping sizes, on open.
///
/// Connections are pooled, so assigning only at pool creation time is exactly the bug being fixed here:
/// the figures were not wrong, they were expensive. A version number keeps this to one check per open
/// instead of running PRAGMAs a connection may already have.
/// </summary>
public sealed class SqliteTuningInterceptor(MemoryTuning tuning) : DbConnectionInterceptor
{
    // Keyed by the handle rather than the connection, so nothing new is kept alive.
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, StrongBox<int>>
        applied = new();

    public override void ConnectionOpened(
        System.Data.Common.DbConnection connection,
        ConnectionEndEventData eventData)
        => Apply(connection);

    public override Task ConnectionOpenedAsync(
        System.Data.Common.DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Apply(connection);
        return Task.CompletedTask;
    }

    private void Apply(System.Data.Common.DbConnection connection)
    {
        if (connection is not Microsoft.Data.Sqlite.SqliteConnection sqlite) return;
        var handle = sqlite.Handle;
        // An unopened connection has no handle to key on.
        if (handle is null) return;

        int version = tuning.Version;
        if (applied.TryGetValue(handle, out var box) && box.Value == version) return;

        using var command = sqlite.CreateCommand();
        command.CommandText = tuning.Pragmas;
        command.ExecuteNonQuery();
        // This replaces the box for a handle tuned under an older version.
        applied.AddOrUpdate(handle, new StrongBox<int>(version));
    }
}
