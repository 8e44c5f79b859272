/*
 * Wraps the request and response bodies of every request in a counting stream while the rest of
 * the pipeline runs, so bytes read from the request go to AddReceived and bytes written to the
 * response go to AddSent. Whether sent bytes also count as stream bytes is decided on each write,
 * from the response content type at that moment. Bytes written before the content type is set
 * count only as sent. The original body streams are restored in finally, even when the pipeline
 * throws.
 */
namespace Marquee.Server.Stats;

/// <summary>
/// Counts the bytes of every request and response body into the <see cref="TrafficCounter"/>.
/// A response is a media stream when its content type is video, audio or an HLS playlist.
/// </summary>
public sealed class TrafficMiddleware(RequestDelegate next, TrafficCounter counter)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request.Body;
        var response = context.Response.Body;
        context.Request.Body = new CountingStream(request, counter.AddReceived);
        // ContentType is read inside the lambda on every write rather than captured here, because
        // at this point no handler has run yet to set it.
        context.Response.Body = new CountingStream(response, n => counter.AddSent(n, IsStream(context.Response.ContentType)));
        try
        {
            await next(context);
        }
        finally
        {
            // Putting the originals back keeps later code from writing through a wrapper whose
            // request has already finished.
            context.Request.Body = request;
            context.Response.Body = response;
        }
    }

    /// <summary>
    /// For example, "video/mp4" and "Audio/AAC" match by prefix with case ignored, and
    /// "application/vnd.apple.mpegurl" matches through the substring test. Null and "text/html" do
    /// not match.
    /// </summary>
    internal static bool IsStream(string? contentType) =>
        contentType is not null
        && (contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            || contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
            || contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase));

    /// <summary>Passes reads and writes through to the inner stream and reports their sizes.</summary>
    private sealed class CountingStream(Stream inner, Action<long> count) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken ct) => inner.FlushAsync(ct);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int size)
        {
            // The count is the number of bytes actually returned, so a read at the end of the body
            // reports 0 and adds nothing.
            var n = inner.Read(buffer, offset, size);
            count(n);
            return n;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var n = await inner.ReadAsync(buffer, ct);
            count(n);
            return n;
        }

        /// <summary>
        /// The array overloads pass through the Memory overloads, so each byte is counted exactly
        /// once whichever overload the caller uses.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, size), ct).AsTask();

        public override void Write(byte[] buffer, int offset, int size)
        {
            inner.Write(buffer, offset, size);
            // The count is taken only after the inner write returns, so a write that throws is not
            // counted.
            count(size);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            await inner.WriteAsync(buffer, ct);
            count(buffer.Length);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int size, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, size), ct).AsTask();
    }
}
