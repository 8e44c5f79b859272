/*
 * Records the XMLTV parser passes to its callbacks, one per channel or programme.
 */
namespace Marquee.Server.Live;

public sealed record XmltvChannel(string Id, List<string> Names);
/// <summary>
/// From the parser, times are UTC and End is after Start; a missing stop becomes Start plus 30
/// minutes.
/// </summary>
public sealed record XmltvProgramme(string Channel, DateTime StartUtc, DateTime EndUtc, string Title,
    string? SubTitle, string? Description, string? Category);
