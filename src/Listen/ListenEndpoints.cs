namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    /// <summary>
    /// Seconds before the end within which a saved position counts as finished.
    /// </summary>
    private const double FinishedWithin = 30.0;
}
