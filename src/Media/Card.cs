using Marquee.Server.Data;

namespace Marquee.Server.Media;

/// A user-shaped library item — the unit the carousels and the detail page are built from.
/// Covers movies, episodes and shows; the optional members carry music and photo details.
public sealed record Card(
	Guid Id,
	ItemType Type,
	string Title,
	int? Year,
	string? Poster,
	string? Backdrop,
	string? Still,
	double? Rating,
	double Progress,
	bool Watched,
	int? Unwatched,
	string? ShowTitle,
	int? Season,
	int? Episode,
	Guid? ShowId,
	DateTime AddedAtUtc,
	string? Overview,
	int? RuntimeMinutes,
	string? ContentRating,
	List<string> Genres)
{
	/// <summary>
	/// Init-only members outside the constructor: null unless set in an initializer, and left out
	/// of deconstruction.
	/// </summary>
	public string? Logo { get; init; }
	public string? Artist { get; init; }
	public DateTime? TakenAtUtc { get; init; }
	public DateOnly? TakenUntil { get; init; }
	public string? Place { get; init; }
	public int? Count { get; init; }
	public int? Albums { get; init; }
	/// <summary>
	/// Record equality compares this list by reference, not by its contents.
	/// </summary>
	public List<string>? Covers { get; init; }
	public string? UpNext { get; init; }
	public string? Resolution { get; init; }
	public string? DynamicRange { get; init; }
}

/// A home shelf's visibility setting; `Id` names the shelf.
public sealed record HomeSection(string Id, bool Visible);
