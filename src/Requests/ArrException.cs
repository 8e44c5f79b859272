namespace Marquee.Server.Requests;

/// <summary>An upstream arr answered with a problem.</summary>
public sealed class ArrException(string message) : Exception(message);
