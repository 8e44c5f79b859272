using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Marquee.Server.Infrastructure;

/// <summary>One line in the log: when, how bad, from where, and what.</summary>
public sealed record LogEntry(
    DateTime AtUtc,
    string Level,
    string Category,
    string Message,
    string? Exception);

/// <summary>
/// Keeps warnings and errors somewhere the operator can actually read them.
///
/// The point of this exists is that a machine wedges, the power is pulled, and there is no shell to go
/// looking in. So the recent tail is held in memory for the page to draw, and the same lines go to a file
/// that lives through a restart. Both are bounded; neither changes what the server does.
/// </summary>
public sealed class LogBook : ILoggerProvider
{
    /// <summary>Enough to cover a restart or two; beyond that the files are the record.</summary>
    private const int Keep = 3000;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so the .jsonl lines written
    /// here load back.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly ConcurrentQueue<LogEntry> _recent = new();
    /// <summary>
    /// If the writer falls behind, the oldest unwritten entries are dropped so logging callers
    /// never block; TryWrite never waits.
    /// </summary>
    private readonly Channel<LogEntry> _toFile = Channel.CreateBounded<LogEntry>(
        new BoundedChannelOptions(5000) { FullMode = BoundedChannelFullMode.DropOldest });

    private readonly string _folder;
    private readonly Task _writer;

    public LogBook(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        // Reloaded entries go straight into memory, not through Add, so they are not appended to
        // the files again.
        LoadRecent();
        _writer = Task.Run(WriteAsync);
    }

    /// <summary>The most recent issues, oldest first.</summary>
    public IReadOnlyList<LogEntry> Recent()
    {
        var list = new List<LogEntry>();
        list.AddRange(_recent.Reverse());
        return list.AsReadOnly();
    }

    /// <summary>Also record informational lines from our own code.</summary>
    public bool Detailed { get; set; }

    /// <summary>Where the files are; shown so the operator knows what to copy off.</summary>
    public string Folder => _folder;

    /// <summary>The last few days of log files, newest first.</summary>
    public IReadOnlyList<string> Files(int days)
    {
        var today = DateTime.UtcNow.Date;
        // A days value of 1 or less gives today only. A value of 3 gives today and the two days
        // before.
        var since = today.AddDays(-Math.Max(0, days - 1));
        // This matches both the .jsonl and the .log file for a day. Only names whose last ten
        // characters parse as a date are kept.
        return Directory.GetFiles(_folder, "*-????-??-??.*")
            .Where(f =>
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                return DateTime.TryParseExact(stem[^10..], "yyyy-MM-dd", null,
                           System.Globalization.DateTimeStyles.None, out var day) && day >= since;
            })
            .OrderDescending()
            .ToList();
    }

    /// <summary>Is this one of the libraries that log at Information for functions they call on every request?</summary>
    internal static bool Noisy(string category) =>
        category.StartsWith("Microsoft.EntityFrameworkCore", StringComparison.Ordinal) ||
        category.StartsWith("System.Net.Http", StringComparison.Ordinal) ||
        category.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal);

    /// <summary>
    /// Warning and above are always kept. Information is kept only when Detailed is on and the
    /// category is not noisy. Debug and Trace are never kept.
    /// </summary>
    internal bool Wants(LogLevel level, string category) =>
        level >= LogLevel.Warning ||
        (Detailed && level >= LogLevel.Information && !Noisy(category));

    /// <summary>Forget what is held in memory. The files are untouched.</summary>
    public void Clear() => _recent.Clear();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
        // Completing lets the writer drain what is queued. The wait is capped at two seconds so
        // shutdown is not held up, and anything still unwritten is lost.
        _toFile.Writer.TryComplete();
        _writer.Wait(TimeSpan.FromSeconds(2));
    }

    private void Add(LogEntry e)
    {
        // Count and TryDequeue are separate calls, so concurrent callers may briefly overshoot
        // Keep.
        _recent.Enqueue(e);
        while (_recent.Count > Keep) _recent.TryDequeue(out _);
        _toFile.Writer.TryWrite(e);
    }

    private void LoadRecent()
    {
        try
        {
            // Names embed yyyy-MM-dd, so ordinal order is date order; the three newest days are
            // read.
            foreach (var file in Directory.GetFiles(_folder, "issues-*.jsonl").Order().TakeLast(3))
            foreach (var line in File.ReadLines(file))
            {
                LogEntry? e;
                try { e = System.Text.Json.JsonSerializer.Deserialize<LogEntry>(line, Json); }
                catch (System.Text.Json.JsonException) { continue; }
                // A corrupt line is skipped and the load goes on with the next one.
                if (e != null) _recent.Enqueue(e);
            }
            while (_recent.Count > Keep) _recent.TryDequeue(out _);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private async Task WriteAsync()
    {
        await foreach (var e in _toFile.Reader.ReadAllAsync())
        {
            try
            {
                // The file is picked by the entry's UTC date. The .jsonl file is for reloading;
                // the .log file is for people.
                await File.AppendAllTextAsync(Path.Combine(_folder, $"issues-{e.AtUtc:yyyy-MM-dd}.jsonl"),
                    System.Text.Json.JsonSerializer.Serialize(e, Json) + Environment.NewLine);
                await File.AppendAllTextAsync(Path.Combine(_folder, $"issues-{e.AtUtc:yyyy-MM-dd}.log"),
                    Format(e));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    internal static string Format(LogEntry e)
    {
        var level = e.Level switch
        { nameof(LogLevel.Information) => "INFO", nameof(LogLevel.Warning) => "WARN",
          nameof(LogLevel.Error) => "ERROR", nameof(LogLevel.Critical) => "FATAL", _ => e.Level.ToUpperInvariant() };
        // The server's own namespace prefix is dropped to keep lines short.
        var cat = e.Category.StartsWith("Marquee.Server.", StringComparison.Ordinal)
            ? e.Category["Marquee.Server.".Length..] : e.Category;
        // The level is padded to five characters so messages line up.
        var line = $"{e.AtUtc:yyyy-MM-dd HH:mm:ss}Z {level,-5} [{cat}] {e.Message}";
        return (e.Exception == null ? line : line + Environment.NewLine + "    " + e.Exception) + Environment.NewLine;
    }

    private sealed class Logger(LogBook book, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => book.Wants(logLevel, category);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var text = formatter(state, exception);
            book.Add(new LogEntry(
                DateTime.UtcNow, logLevel.ToString(), category,
                text.Length > 4000 ? text[..4000] : text,
                exception == null ? null : exception.GetType().Name + ": " + exception.Message));
        }
    }
}
