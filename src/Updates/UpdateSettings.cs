using Marquee.Server.Settings;

namespace Marquee.Server.Updates;

/// <summary>
/// Stored as the <c>updates</c> settings section.
///
/// Public properties are saved as <b>plaintext</b>, so a token must not be kept here; it is kept in
/// the secret store under <see cref="TokenSecret"/>.
/// </summary>
public sealed class UpdateSettings : ISettingsSection
{
    public static string Key => "updates";

    /// <summary>The secret store id under which the access token is kept.</summary>
    public const string TokenSecret = "updates.githubToken";

    /// <summary>
    /// This is used both as the initial value and as the replacement for the legacy name.
    /// </summary>
    public const string DefaultRepository = "vallerix/no-flix-media-server";
    private const string LegacyRepository = "vallerix/marquee-media-server";

    /// <summary>
    /// The legacy repository name is read as the current one, since names written by an older
    /// build outlive it in the saved section.
    /// </summary>
    public string Repository
    {
        // The comparison trims and ignores case, but any other value is stored untrimmed, and null
        // falls back to the default. For example, " VALLERIX/Marquee-Media-Server " becomes
        // DefaultRepository.
        get; set => field = string.Equals((value?.Trim()), LegacyRepository, StringComparison.OrdinalIgnoreCase) ? DefaultRepository : (value ?? DefaultRepository);
    } = DefaultRepository;

    public UpdateChannel Channel { get; set; } = UpdateChannel.Stable;

    /// <summary>Whether to check for updates daily.</summary>
    public bool CheckDaily { get; set; } = true;
}
