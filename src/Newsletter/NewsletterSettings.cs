/*
 * Holds the stored newsletter configuration under the settings key "newsletter", defaulting to a
 * disabled weekly Friday 18:00 send covering movies and shows.
 */
using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Newsletter;

public sealed class NewsletterSettings : ISettingsSection
{
    public static string Key => "newsletter";

    public bool Enabled { get; set; }

    public NewsletterFrequency Frequency { get; set; } = NewsletterFrequency.Weekly;

    public DayOfWeek Day { get; set; } = DayOfWeek.Friday;

    /// <summary>
    /// Time of day as HH:mm; the admin PUT rejects any other format.
    /// </summary>
    public string SendAt { get; set; } = "18:00";

    public bool IncludeMovies { get; set; } = true;

    public bool IncludeShows { get; set; } = true;

    // Per section — one long run shouldn't bury the rest of the email.
    public int MaxItems { get; set; } = 24;

    public string? Message { get; set; }
}
