/*
 * Checks the update rules: choosing the newest release for a channel by semantic version order,
 * parsing the markdown changelog into dated per-language groups, and merging it with release notes
 * so bundled entries win.
 */
using Marquee.Server.Updates;

namespace Marquee.Server.Tests.Updates;

public sealed class UpdateRulesTests
{
    /// <summary>
    /// Only the version, prerelease flag and notes vary between test releases; the date is fixed.
    /// </summary>
    private static ReleaseInfo Release(string version, bool pre, string notes = "") =>
        new(version, "v" + version, version, pre, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), notes, "", "", "");

    [Fact]
    public void Latest_release_follows_the_channel_and_semver_order()
    {
        var releases = new[] { Release("1.9.0", false), Release("1.10.0", false), Release("1.11.0-beta.1", true), Release("junk", false) };
        // 1.10.0 wins over 1.9.0 by number even though it sorts lower as text, and neither the
        // prerelease nor "junk" is chosen on Stable.
        Assert.Equal("1.10.0", UpdateService.PickLatest(releases, UpdateChannel.Stable)!.Version);
        Assert.Equal("1.11.0-beta.1", UpdateService.PickLatest(releases, UpdateChannel.Test)!.Version);
    }

    [Fact]
    public void Changelog_parses_groups_and_lets_bundled_entries_win_over_release_notes()
    {
        var bundled = Changelog.Parse("""
            # Changelog
            ## v1.2.0 — 2026-01-05
            App: 3.1.0
            ### English
            **Fixed**
            - Bundled text
            ### Klingon
            - skipped
            """);
        var entry = Assert.Single(bundled);
        Assert.Equal(new DateOnly(2026, 1, 5), entry.Date);
        Assert.Equal("3.1.0", entry.AppVersion);
        Assert.Equal(["Bundled text"], entry.Languages["en"].Single(g => g.Title == "Fixed").Items);

        var notes = "### English\n- From the release";
        var merged = Changelog.Merge(bundled,
            [Release("1.2.0", false, notes), Release("1.3.0", false, notes), Release("1.4.0-rc.1", true, notes), Release("1.1.0", false, "no sections")],
            UpdateChannel.Stable);
        // Newest first; the prerelease is left out on Stable, and so is 1.1.0, whose notes have no
        // section heading.
        Assert.Equal(["1.3.0", "1.2.0"], merged.Select(e => e.Version));
        Assert.Equal("Bundled text", merged[1].Languages["en"].Single().Items.Single());
    }

    [Fact]
    public void Bundled_changelog_is_embedded()
    {
        Assert.NotEmpty(Changelog.Bundled);
    }
}
