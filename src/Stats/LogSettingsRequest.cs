namespace Marquee.Server.Stats;

/// <summary>The log settings form: whether detailed entries are kept.</summary>
public sealed record LogSettingsRequest(bool Detailed);
