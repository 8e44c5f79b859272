/*
 * Pairs one recommendation type with three independent flags, Library, Home and SharedHome, kept
 * per library.
 */
namespace Marquee.Server.Media;

public sealed class RecommendationRow
{
    public RecommendationType Type { get; set; }
    public bool Library { get; set; }
    public bool Home { get; set; }
    public bool SharedHome { get; set; }
}
