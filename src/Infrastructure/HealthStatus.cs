namespace Marquee.Server.Infrastructure;

/// <summary>The verdict of one health check.</summary>
public enum HealthStatus { Ok, Warn, Bad, Off }
