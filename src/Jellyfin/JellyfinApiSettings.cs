namespace Marquee.Server.Jellyfin;

using System;
using Marquee.Server.Settings;

/// <summary>
/// The Jellyfin API's remembered choices: the identity of this server and whether it answers discovery.
/// </summary>
public sealed class JellyfinApiSettings : ISettingsSection
{
    /// <summary>
    /// The section key. When nothing is stored, ServerId defaults to a fresh GUID each time this
    /// class is constructed.
    /// </summary>
    public static string Key => "jellyfinApi";

    /// <summary>The GUID the app remembers as this server -- fixed, so bookmarks and the apps stay valid across restarts.</summary>
    public Guid ServerId { get; set; } = Guid.NewGuid();

    /// <summary>Whether the API answers discovery probes (the default, so an app on the same network can find it).</summary>
    public bool Discovery { get; set; } = true;
}
