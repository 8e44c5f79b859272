using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Federation;

/// <summary>
/// Which profile a peer request acts as on this server.
///
/// The peer says which remote profile it is working for; this server turns
/// that into one of its own profiles.
///
/// Own profiles are invented locally from the remote ones: the row is
/// deterministic (it always mirrors the same remote profile), so what is
/// stored for it stays tied to that remote profile.
/// </summary>
public static class RemoteProfiles
{
    /// <summary>
    /// A missing or undecodable header means the account's main profile.
    /// </summary>
    public static async Task<Profile> ResolveAsync(MarqueeDb db, User account, string? header)
    {
        var remote = RemoteProfile.Decode(header);
        if (remote is null)
            return await AuthHelpers.MainProfileAsync(db, account);

        // The id depends only on the account and the remote id, so a later request finds the row
        // created earlier.
        var id = RemoteProfile.LocalId(account.Id, remote.Id);
        var profile = await db.Profiles.FirstOrDefaultAsync(p => p.Id == id);
        if (profile is null)
        {
            profile = new Profile
            {
                Id = id,
                UserId = account.Id,
                Name = remote.Name,
                SortOrder = 100,
            };
            db.Profiles.Add(profile);
        }

        // Refreshed on every request, so a change on the partner's side shows up here.
        profile.Name = remote.Name;
        // Ages outside 0 to 21 are stored as null.
        profile.MaxAge = remote.MaxAge is >= 0 and <= 21 ? remote.MaxAge : null;
        profile.IsKids = remote.Kids;
        // Only "nl" is kept; anything else becomes "en".
        profile.UiLanguage = remote.Lang == "nl" ? "nl" : "en";
        profile.PreferredAudioLanguage = Lang(remote.Audio, "original");
        profile.FallbackAudioLanguage = Lang(remote.AudioFallback, "original");
        profile.PreferredSubtitleLanguage = Lang(remote.Sub, "en");
        profile.FallbackSubtitleLanguage = Lang(remote.SubFallback, "none");
        profile.SubtitleMode = Enum.TryParse<SubtitleMode>(remote.SubMode, out var mode) ? mode : SubtitleMode.ForeignAudioOnly;

        // Saves only when the row is new or a value changed.
        if (db.Entry(profile).State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
        {
            // Two catalogue requests can race to create the same profile.
            try { await db.SaveChangesAsync(); }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException)
            {
                // The losing insert is dropped and the winner's row is read untracked, so the
                // values set above are not applied to it.
                db.Entry(profile).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                profile = await db.Profiles.AsNoTracking().FirstAsync(p => p.Id == id);
            }
        }

        return profile;
    }

    /// <summary>
    /// Accepts 2 to 12 ASCII letters or hyphens: "pt-BR" passes, while "e" or "en_US" fall back.
    /// </summary>
    private static string Lang(string? value, string fallback) =>
        value is not null && value.Length >= 2 && value.Length <= 12 && value.All(c => char.IsAsciiLetter(c) || c == '-')
            ? value
            : fallback;
}
