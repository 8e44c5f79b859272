namespace Marquee.Server.Requests;

/// <summary>The request system's administered settings, including the
/// Radarr/Sonarr connections requests are added through.</summary>
public sealed class RequestSettings : Settings.ISettingsSection
{
    public static string Key => "requests";

    /// <summary>Settings-secret names — stored encrypted under these keys.</summary>
    public const string RadarrKeySecret = "requests.radarrKey";
    /// <summary>
    /// Stored under "secret:" plus this name, so renaming it strands the saved key.
    /// </summary>
    public const string SonarrKeySecret = "requests.sonarrKey";

    public bool AutoApprove { get; set; }
    /// <summary>Per-user cap on open requests.</summary>
    public int MaxOpenPerUser { get; set; } = 10;
    public bool MailAdmins { get; set; } = true;
    /// <summary>
    /// Stored JSON can still set these to null, so readers must handle null.
    /// </summary>
    public ArrConnection? Radarr { get; set; } = new();
    public ArrConnection? Sonarr { get; set; } = new();
    public bool HideOnServer { get; set; }

    /// <summary>The discover grid's categories.</summary>
    public List<DiscoverCategory>? Discover { get; set; }
}

public sealed class ArrLanguageRoute
{
    /// <summary>Languages routed to this connection — UI locale codes like
    /// "zh-Hant", matched case-insensitively.</summary>
    public List<string> Languages { get; set; } = [];
    public string? RootFolder { get; set; }
    public int? QualityProfileId { get; set; }
}

public sealed class ArrConnection
{
    public string? Url { get; set; }
    public int? QualityProfileId { get; set; }
    public string? RootFolder { get; set; }
    public int? LanguageProfileId { get; set; }
    /// <summary>Search immediately when the title is added.</summary>
    public bool SearchOnAdd { get; set; } = true;
    /// <summary>Per-language overrides, in priority order. Empty ⇒ everything
    /// on the single connection.</summary>
    public List<ArrLanguageRoute> LanguageRoutes { get; set; } = [];

    /// <summary>The connection to *add through* for a given UI language:
    /// first language match, else the catch-all.</summary>
    public ArrConnection For(string? language)
    {
        // A null language never matches a route and gets this connection.
        var route = language is null ? null
            : LanguageRoutes.FirstOrDefault(r =>
                r.Languages.Contains(language, StringComparer.OrdinalIgnoreCase));
        if (route is null) return this;
        // This returns a copy with no LanguageRoutes, so calling For on it returns it as is. For
        // example, with a base profile of 4 and root "/movies", and a route that has no profile
        // and root "/anime", the copy gets profile 4 and root "/anime".
        return new ArrConnection
        {
            Url = Url,
            QualityProfileId = route.QualityProfileId ?? QualityProfileId,
            RootFolder = string.IsNullOrWhiteSpace(route.RootFolder) ? RootFolder : route.RootFolder,
            LanguageProfileId = LanguageProfileId,
            SearchOnAdd = SearchOnAdd,
        };
    }

    /// <summary>
    /// Only Url decides this.
    /// </summary>
    public bool IsSet => !string.IsNullOrWhiteSpace(Url);
}
