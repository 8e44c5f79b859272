namespace Marquee.Server.Updates;

/// <summary>Which releases an update check considers.</summary>
public enum UpdateChannel { Stable, Test }

/// <summary>Where a running update is.</summary>
public enum UpdatePhase { Idle, Checking, Downloading, Verifying, BackingUp, Installing, Failed }
