/*
 * Parses version text such as "v1.2.3-beta.1+build" into a comparable value and formats it back.
 * TryParse strips leading v's, build metadata and the prerelease tag before reading the numbers;
 * CompareTo orders by the numbers, then by prerelease identifiers.
 */
namespace Marquee.Server.Infrastructure;

/// <summary>A small semver (major.minor.patch[-prerelease]) for release checks. Not for ordering of builds.</summary>
public readonly record struct SemVer(int Major, int Minor, int Patch, string? PreRelease) : IComparable<SemVer>
{
    public bool IsPreRelease => !string.IsNullOrEmpty(PreRelease);

    public static bool TryParse(string? text, out SemVer version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Every leading v is removed, so "vv1.2" also parses.
        var s = text.Trim().TrimStart('v', 'V');
        var plus = s.IndexOf('+');
        // Build metadata is cut before the dash search, so a dash inside it is not taken as a
        // prerelease.
        if (plus >= 0) s = s[..plus];
        string? pre = null;
        var dash = s.IndexOf('-');
        // Text after the first dash is the prerelease; "1.0.0-" leaves it empty and it is stored
        // as null.
        if (dash >= 0) { pre = s[(dash + 1)..]; s = s[..dash]; }
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 3) return false;
        var nums = new int[3];
        // Missing parts stay 0: "2" gives 2.0.0 and "2.1" gives 2.1.0, while an empty part as in
        // "1..2" fails.
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out nums[i]) || nums[i] < 0) return false;
        version = new SemVer(nums[0], nums[1], nums[2], string.IsNullOrEmpty(pre) ? null : pre);
        return true;
    }

    /// <summary>Orders versions ignoring build metadata; a release outranks its pre-releases.</summary>
    public int CompareTo(SemVer other)
    {
        int c;
        if ((c = Major.CompareTo(other.Major)) != 0) return c;
        if ((c = Minor.CompareTo(other.Minor)) != 0) return c;
        if ((c = Patch.CompareTo(other.Patch)) != 0) return c;
        if (!IsPreRelease && !other.IsPreRelease) return 0;
        // A release outranks its prereleases: 1.0.0 > 1.0.0-rc.1.
        if (!IsPreRelease) return 1;
        if (!other.IsPreRelease) return -1;

        var left = PreRelease!.Split('.');
        var right = other.PreRelease!.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var a = int.TryParse(left[i], out var ai);
            var b = int.TryParse(right[i], out var bi);
            // Numeric identifiers compare as numbers and rank below text ones ("2" < "10", "9" <
            // "alpha"); two text identifiers compare ordinally.
            c = a && b ? ai.CompareTo(bi) : a ? -1 : b ? 1 : string.CompareOrdinal(left[i], right[i]);
            if (c != 0) return c;
        }
        // When all shared identifiers match, the longer list ranks higher: rc < rc.1.
        return left.Length.CompareTo(right.Length);
    }

    public static bool operator >(SemVer a, SemVer b) => a.CompareTo(b) > 0;
    public static bool operator <(SemVer a, SemVer b) => a.CompareTo(b) < 0;

    public override string ToString() =>
        IsPreRelease ? $"{Major}.{Minor}.{Patch}-{PreRelease}" : $"{Major}.{Minor}.{Patch}";
}
