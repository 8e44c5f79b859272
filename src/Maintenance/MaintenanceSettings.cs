/*
 * Holds the stored maintenance options and their defaults under the "maintenance" key, and the PUT
 * endpoint checks RunAt and both metadata-refresh limits before saving.
 */
using Marquee.Server.Settings;

namespace Marquee.Server.Maintenance;

public sealed class MaintenanceSettings : ISettingsSection
{
    public static string Key => "maintenance";
    public bool Enabled { get; set; } = true;
    public string RunAt { get; set; } = "04:00";
    public bool Database { get; set; } = true;
    public bool CompactWeekly { get; set; } = true;
    public bool Libraries { get; set; } = true;
    public int MetadataRefreshDays { get; set; } = 90;
    public int MetadataRefreshPerNight { get; set; } = 100;
    public bool Cleanup { get; set; } = true;
}
