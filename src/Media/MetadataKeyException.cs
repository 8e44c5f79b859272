namespace Marquee.Server.Media;

/// <summary>
/// This adds a read-only Service string to the base exception.
/// </summary>
public sealed class MetadataKeyException : Exception
{
    public string Service { get; }
}
