using Marquee.Server.Settings;

namespace Marquee.Server.Federation;

/// This server's place in the federation graph. Stable for the install.
public sealed class FederationSettings : ISettingsSection
{
    public static string Key => "federation";

    /// <summary>
    /// This default only applies when no stored value is read over it.
    /// </summary>
    public Guid ServerId { get; set; } = Guid.NewGuid();

    /// May other servers use this one as a data source? On by default.
    public bool AcceptRequests { get; set; } = true;
}
