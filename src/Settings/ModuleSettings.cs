/*
 * Per-module on/off switches stored under the "modules" key; each starts off.
 */
namespace Marquee.Server.Settings;

public sealed class ModuleSettings : ISettingsSection
{
    public static string Key => "modules";
    public bool LiveTv { get; set; }
    public bool Requests { get; set; }
    public bool JellyfinApi { get; set; }
}
