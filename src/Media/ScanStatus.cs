namespace Marquee.Server.Media;

/// <summary>
/// Members take values 0 to 5 in declaration order, so reordering changes any stored numeric phase.
/// </summary>
public enum ScanPhase { Idle, Queued, Files, Pictures, Metadata, Subtitles }

/// <summary>Result of the last completed scan.</summary>
public sealed record ScanSummary(
    DateTime FinishedAtUtc,
    int Added,
    int Changed,
    int Removed,
    int Files,
    string? Error = null);

/// <summary>Phase + progress of the scan-and-enrich cycle.</summary>
public sealed record ScanStatus(
    ScanPhase Phase,
    int Done,
    int Total,
    DateTime? StartedAtUtc,
    string? Error,
    ScanSummary? Last);
