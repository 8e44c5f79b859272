/*
 * Records one update attempt: its versions, success flag, UTC start and finish times, error and
 * log tail.
 */
using System.Text.Json;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Updates;

public sealed record UpdateOutcome(
    string? FromVersion,
    string ToVersion,
    bool Succeeded,
    DateTime StartedAtUtc,
    DateTime FinishedAtUtc,
    string? Error,
    List<string> LogTail);
