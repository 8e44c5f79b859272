namespace Marquee.Server.Live;

/// <summary>
/// Puts a failed ingest (an IPTV playlist or guide that could not be read) where the operator reads
/// the log. A source that failed its first fetch has nothing to run on, so that is an error; a
/// later failure leaves the last good fetch in use and is a warning.
/// </summary>
public sealed class IngestErrorRecorder(ILogger<IngestErrorRecorder> log)
{
    public Task CaptureAsync(string kind, string name, Exception ex, bool firstTime, CancellationToken ct)
    {
        if (firstTime)
            log.LogError(ex, "{Kind} source {Name} failed on its first fetch: {Error}", kind, name, ex.Message);
        else
            log.LogWarning("{Kind} source {Name} failed; the last good fetch stays in use: {Error}", kind, name, ex.Message);
        return Task.CompletedTask;
    }
}
