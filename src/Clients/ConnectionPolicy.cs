namespace Marquee.Server.Clients;

/// <summary>When native apps must reach the server over a secure connection.</summary>
public enum ConnectionPolicy { Any, SecureOutsideHome, AlwaysSecure }
