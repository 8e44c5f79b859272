namespace Marquee.Server.Settings;

public sealed class GeneralSettings : ISettingsSection
{
    public static string Key => "general";
    private string _serverName = "NO-Flix";
    /// <summary>Hand over the old name once, so a pre-rebrand install doesn't
    /// greet its owner with a brand they've just replaced.</summary>
    public string ServerName
    {
        get => _serverName;
        // This also runs when a stored section is read, so a saved "Marquee" comes back replaced.
        // The match is exact and case-sensitive.
        set => _serverName = value == "Marquee" ? "NO-Flix" : value;
    }
    /// <summary>The public base URL, when it differs from the bind URL — the
    /// reverse-proxy / tunnel / domain question.</summary>
    public string? PublicUrl { get; set; }
    public string DefaultLanguage { get; set; } = "en";
    public string DefaultTheme { get; set; } = Themes.Default;
    public bool SetupWizardDone { get; set; }
}
