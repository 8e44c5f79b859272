using System.Text.RegularExpressions;

namespace Marquee.Server.Media;

/// <summary>
/// Maps a content rating onto a minimum age, so a library can be limited by the age of the user watching it.
///
/// Ratings arrive as whatever the source calls them — a film's MPAA certificate ("PG-13", "R"), a programme's
/// ("TV-14", "TV-MA"), or a number from one of the national systems ("12", "15"). They're also sometimes funny
/// ("E-0"), and sometimes no age at all ("NR", "Unrated"). So we read the robust form — a number out of the string —
/// and fall back to the few well-known spellings that carry no number at all.
/// </summary>
public static partial class ContentRatings
{
	/// <summary>
	/// The boundaries a profile can be capped at. The first match on or above a user's age is the most generous
	/// rating they're allowed to watch; picking the smallest makes overlapping rating systems meaningless.
	/// </summary>
	public static readonly int[] ProfileAges = { 6, 9, 12, 14, 16 };

	/// <summary>Ratings with no age of their own. Matched case-insensitively.</summary>
	private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase)
	{
		["U"] = 0, ["UC"] = 0, ["12A"] = 12, ["R18"] = 18, ["AL"] = 0, ["KT"] = 0,

		["KNT"] = 12, ["ENA"] = 12,

		// Classification and Rating Administration (Motion Picture Association of America)
		["G"] = 0, ["PG"] = 8, ["PG-13"] = 13, ["R"] = 17, ["NC-17"] = 18,

		// TV-G and TV-Y both promise suitability for all ages, so both are 0.
		["TV-Y"] = 0, ["TV-Y7"] = 7, ["TV-Y7-FV"] = 7, ["TV-G"] = 0, ["TV-PG"] = 9, ["TV-14"] = 14, ["TV-MA"] = 17, ["E"] = 0, ["TP"] = 0,
		["ALL"] = 0,
	};

	/// <summary>The minimum age a rating implies, or <c>null</c> when it doesn't say.</summary>
	public static int? MinAge(string? rating)
	{
		// Null, empty or blank ratings carry no age.
		if (string.IsNullOrWhiteSpace(rating)) { return null; }
		// Trimmed so a padded " PG-13 " still matches its key.
		var r = rating.Trim();
		// Spellings with no number, such as "R" or "TV-MA", can only be resolved here.
		if (Named.TryGetValue(r, out var age)) { return age; }

		// Takes the first run of one or two digits: "R16" gives 16, "E-0" gives 0.
		var m = Digits().Match(r);
		// Outside 0–21, or with no digits at all ("NR", "Unrated"), the result is null, which a
		// profile with an age cap treats as hidden.
		return m.Success && int.TryParse(m.Value, out var n) && n is >= 0 and <= 21 ? n : null;
	}

	// A rating made of digits: "12", "15", "R16". Capped at two digits so a format string can't turn into a number.
	[GeneratedRegex(@"\d{1,2}")]
	private static partial Regex Digits();
}
