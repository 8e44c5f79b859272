using System.Collections.Generic;

namespace Marquee.Server.Media;

/// <summary>Outcome of an import run, so the caller can report how much it matched.</summary>
public sealed record HistoryImportResult(
    int Watched,
    int InProgress,
    int Unchanged,
    int NotFound,
    List<string> NotFoundTitles);
