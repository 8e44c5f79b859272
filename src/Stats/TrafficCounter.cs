namespace Marquee.Server.Stats;

/// <summary>
/// Bytes the server sent and received since the last <see cref="Take"/>. Media streams are
/// counted in the sent bytes and, on their own, in the stream bytes.
/// </summary>
public sealed class TrafficCounter
{
    private long _sent;
    private long _received;
    private long _stream;

    public void AddSent(long bytes, bool stream)
    {
        Interlocked.Add(ref _sent, bytes);
        if (stream) Interlocked.Add(ref _stream, bytes);
    }

    public void AddReceived(long bytes) => Interlocked.Add(ref _received, bytes);

    /// <summary>The totals since the last call; the counters start again from zero.</summary>
    public (long Sent, long Received, long Stream) Take() =>
        (Interlocked.Exchange(ref _sent, 0), Interlocked.Exchange(ref _received, 0), Interlocked.Exchange(ref _stream, 0));
}
