/*
 * Describes one titled chapter of a playback as an immutable span from Start to End.
 */
namespace Marquee.Server.Playback;

public sealed record Chapter(double Start, double End, string Title);
