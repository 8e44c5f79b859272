using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>How a library's root is laid out, and in what order: the dated browser
/// (day navigation, date-taken order), or one Jellyfin-style tile per folder at the
/// root (A–Z, library scan order, or recently added).</summary>
public sealed class FolderView
{
    public FolderLayout Layout { get; set; }
    public FolderSort Sort { get; set; }

    /// <summary>A copy in which the day browser always has a date order.</summary>
    public FolderView Normalized() =>
        Layout == FolderLayout.Days && Sort is not (FolderSort.TakenAsc or FolderSort.TakenDesc)
            ? new FolderView { Layout = Layout, Sort = FolderSort.TakenAsc }
            : new FolderView { Layout = Layout, Sort = Sort };

    /// <summary>What a library shows before anyone has touched its settings: other
    /// videos as A–Z tiles, everything else as dated days.</summary>
    public static FolderView Default(LibraryKind kind) =>
        kind is LibraryKind.OtherVideos
            ? new FolderView { Layout = FolderLayout.Tiles, Sort = FolderSort.Name }
            : new FolderView { Layout = FolderLayout.Days, Sort = FolderSort.TakenAsc };
}

/// <summary>Per-installation folder settings, keyed by library id — one document
/// like the other server settings, edited by admins and read by every browser.</summary>
public sealed class FolderViewSettings : ISettingsSection
{
    public static string Key => "folder-views";

    public Dictionary<Guid, FolderView> Libraries { get; set; } = new();

    /// <summary>The library's view, normalized: the day browser always takes a date
    /// order, and a library without settings gets its kind's
    /// <see cref="FolderView.Default"/>.</summary>
    public FolderView For(Library library)
    {
        // A library id with no entry gets its kind's default, which also goes through Normalized.
        return (Libraries.GetValueOrDefault(library.Id) ?? FolderView.Default(library.Kind)).Normalized();
    }

    // A numeric, case-blind compare (<c>Episode 2</c> before <c>Episode 10</c>) on
    // the invariant culture — so an importing UI comparing names agrees with the
    // server about the ORDER, not just the groups.
    static readonly System.Globalization.CompareInfo Compare =
        System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
    const System.Globalization.CompareOptions NameOrder =
        System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering;

    /// <summary>Whether a name sorts before another in <see cref="NameOrder"/> —
    /// the one definition both the persisted listing order and the UI use.</summary>
    public static int CompareNames(string? a, string? b) => Compare.Compare(a ?? "", b ?? "", NameOrder);

    /// <summary>The one ordering every folder listing uses (persisted file order
    /// and browse-time order) — taken order falls back to name within nulls, so a
    /// folder of shots without date metadata stays navigable.</summary>
    public static List<T> Order<T>(IEnumerable<T> items, FolderSort sort,
        Func<T, DateTime?> taken, Func<T, DateTime> added, Func<T, string> name) => sort switch
    {
        // Taken sorts always list dated files before undated ones; the undated
        // group is ordered by name.
        FolderSort.TakenDesc =>
            items.OrderBy(i => taken(i) is null).ThenByDescending(taken)
                .ThenBy(name, Comparer<string>.Create(CompareNames)).ToList(),
        FolderSort.Name =>
            items.OrderBy(name, Comparer<string>.Create(CompareNames)).ToList(),
        FolderSort.Added =>
            items.OrderByDescending(added).ThenBy(name, Comparer<string>.Create(CompareNames)).ToList(),
        _ =>
            items.OrderBy(i => taken(i) is null).ThenBy(taken)
                .ThenBy(name, Comparer<string>.Create(CompareNames)).ToList(),
    };
}
