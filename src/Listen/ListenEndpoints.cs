namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    /// <summary>
    /// Look-back window deciding which finished items still count as recent.
    /// </summary>
    private const double FinishedWithin = 30.0;
}
