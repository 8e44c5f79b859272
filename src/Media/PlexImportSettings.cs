/*
 * Settings section, under the "plexImport" key, holding a Plex server URL and a client ID.
 */
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

public sealed class PlexImportSettings : ISettingsSection
{
    public static string Key => "plexImport";

    public const string TokenSecret = "plex.token";

    public string ServerUrl { get; set; } = "http://127.0.0.1:32400";

    /// <summary>
    /// Each new instance defaults to a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
}
