using Marquee.Server.Settings;

namespace Marquee.Server.Dlna;

/// <summary>
/// The DLNA media server: off until an admin switches it on. Name is what TVs list (1-60 characters), DeviceId the
/// UPnP uuid made on first use, Profiles the profiles shown, each as its own tree.
/// </summary>
public sealed class DlnaServerSettings : ISettingsSection
{
    public static string Key => "dlnaServer";

    public bool Enabled { get; set; }

    public string Name { get; set; } = "Marquee";

    public string? DeviceId { get; set; }

    public List<Guid> Profiles { get; set; } = new();
}
