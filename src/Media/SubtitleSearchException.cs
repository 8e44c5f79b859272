/*
 * Exception for a subtitle search failure that holds an error code, also used as its message, and
 * an optional UTC reset time.
 */
namespace Marquee.Server.Media;

public sealed class SubtitleSearchException : Exception
{
    public SubtitleSearchException(string code, DateTime? resetAtUtc = null) : base(code)
    {
        Code = code;
        ResetAtUtc = resetAtUtc;
    }
    public string Code { get; }
    /// <summary>
    /// Null unless the caller that throws passes a value.
    /// </summary>
    public DateTime? ResetAtUtc { get; }
}
