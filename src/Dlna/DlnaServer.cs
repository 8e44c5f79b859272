/*
 * Serves a UPnP ContentDirectory by turning object IDs into DIDL-Lite XML for every DLNA-selected
 * profile. ViewersAsync builds each profile's combined age limit and library access. NodeAsync,
 * ChildrenAsync, FileAsync and ArtworkItemAsync all filter through that access. Object IDs are "0"
 * for the root, a bare profile key, or "profile/kind/id", where kind "l" is a library, "c" is a
 * show or season, and "v" is a playable video. Nodes are resolved first, then rendered by Didl and
 * enclosed by Wrap. Also offers WebVTT-to-SubRip conversion and DTD-free SOAP parsing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Marquee.Server.Cast;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Media;
using Marquee.Server.Settings;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace Marquee.Server.Dlna;

/// <summary>UPnP ContentDirectory for DLNA renderers. Each selected profile appears as its own
/// server under one root, with that profile's age limit and library restriction, because DLNA
/// itself has no authentication.</summary>
public sealed class DlnaServer
{
    private readonly MarqueeDb db;
    private readonly SettingsService settings;

    /// <summary>
    /// Used as the fourth field of the protocolInfo on every video res element that Didl writes.
    /// </summary>
    internal const string Flags = "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";

    public DlnaServer(MarqueeDb db, SettingsService settings)
    {
        this.db = db;
        this.settings = settings;
    }

    /// <summary>
    /// Assigns a DeviceId on the first read that finds none and saves it, so later reads see the
    /// same id.
    /// </summary>
    public static async Task<DlnaServerSettings> SettingsAsync(SettingsService settings, CancellationToken ct)
    {
        var s = await settings.GetAsync<DlnaServerSettings>(ct);
        if (s.DeviceId is null) { s.DeviceId = Guid.NewGuid().ToString(); await settings.SaveAsync(s, ct); }
        return s;
    }

    /// <summary>The profiles shown as separate servers, each with its own age limit and library
    /// restriction.</summary>
    public async Task<List<Viewer>> ViewersAsync(CancellationToken ct)
    {
        var s = await settings.GetAsync<DlnaServerSettings>(ct);
        var result = new List<Viewer>();
        // A disabled server yields no viewers. BrowseAsync then answers with an empty DIDL, and
        // FileAsync and ArtworkItemAsync return null.
        if (!s.Enabled) return result;
        // Ordering by name fixes the order of the profile folders under the root and the order
        // ArtworkItemAsync tries profiles in.
        var profiles = await db.Profiles.AsNoTracking()
            .Where(p => s.Profiles.Contains(p.Id)).OrderBy(p => p.Name).ToListAsync(ct);
        foreach (var p in profiles)
        {
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == p.UserId, ct);
            // Profiles whose user is missing or disabled are left out, which also makes their URLs
            // resolve to null.
            if (user is null || user.Disabled) continue;
            var group = await GroupAccess.ForUserAsync(db, user, ct);
            // The age limit is the stricter of the profile's and the user's group's, and the
            // allowed libraries come from the group.
            result.Add(new Viewer(p, new Access(
                GroupAccess.StricterAge(p.MaxAge, group.MaxAge), group.Libraries, null).WithAllLocked(), user.UiLanguage));
        }
        return result;
    }

    /// <summary>Upper bound for a ContentDirectory page. Real renderers page through the tree
    /// themselves; a request that lets a whole library through hands the talker one fat DIDL
    /// payload that a Samsung TV answers with "no data received".</summary>
    public const int MaxPage = 500;

    public async Task<BrowseResult?> BrowseAsync(string objectId, bool children, int start, int count,
        string baseUrl, CancellationToken ct)
    {
        var viewers = await ViewersAsync(ct);
        // With no viewers this returns an empty listing rather than null. Null is kept for object
        // IDs that do not resolve.
        if (viewers.Count == 0) return new BrowseResult(Wrap(""), 0, 0);
        // Clamps the page size, for example 0 or -5 becomes 500, 1000 becomes 500, and 20 stays
        // 20. A negative start becomes 0.
        count = count <= 0 ? MaxPage : Math.Min(count, MaxPage);
        start = Math.Max(0, start);
        // A metadata request describes the object itself, so Returned and Total are both 1.
        if (!children)
        {
            var node = await NodeAsync(objectId, viewers, ct);
            return node is null ? null : new BrowseResult(Wrap(Didl(node, viewers, baseUrl)), 1, 1);
        }
        var (list, total) = await ChildrenAsync(objectId, viewers, start, count, ct);
        if (list is null) return null;
        var sb = new StringBuilder();
        foreach (var n in list) sb.Append(Didl(n, viewers, baseUrl));
        return new BrowseResult(Wrap(sb.ToString()), list.Count, total);
    }

    /// <summary>
    /// Parses "N"-format GUIDs, which are 32 hex digits without hyphens. One part gives (g, "p",
    /// g), and "P/l/L" gives (P, "l", L). Anything else gives null, including "0" and a three-part
    /// id whose middle part is "p".
    /// </summary>
    private static (Guid profile, string kind, Guid id)? ParseId(string id)
    {
        var parts = id.Split('/');
        if (parts.Length == 1 && Guid.TryParseExact(parts[0], "N", out var root)) return (root, "p", root);
        if (parts.Length == 3 && Guid.TryParseExact(parts[0], "N", out var p)
            && parts[1] is "l" or "c" or "v" && Guid.TryParseExact(parts[2], "N", out var g))
            return (p, parts[1], g);
        return null;
    }

    private async Task<Node?> NodeAsync(string objectId, List<Viewer> viewers, CancellationToken ct)
    {
        // The root's child count matches what ChildrenAsync lists: the libraries of a lone
        // profile, otherwise one folder per profile.
        if (objectId == "0") return new Node("0", "-1", "NO-Flix", true, viewers.Count == 1
            ? (await LibrariesAsync(viewers[0], ct)).Count : viewers.Count, null, null, Guid.Empty, "object.container");
        // An ID whose profile is not among the current viewers resolves to nothing, so stale or
        // disabled profiles disappear.
        if (ParseId(objectId) is not var (profileId, parsedKind, targetId)
            || viewers.FirstOrDefault(v => v.Profile.Id == profileId) is not { } viewer) return null;
        // When there is only one profile, the root stands in for that profile's folder, so
        // libraries report "0" as their parent.
        var top = viewers.Count == 1 ? "0" : ProfileKey(viewer.Profile.Id);
        switch (parsedKind)
        {
            case "p":
                return new Node(ProfileKey(viewer.Profile.Id), "0", viewer.Profile.Name, true,
                    (await LibrariesAsync(viewer, ct)).Count, null, null, viewer.Profile.Id, "object.container.storageFolder");
            case "l":
                var libraries = await LibrariesAsync(viewer, ct);
                return libraries.FirstOrDefault(l => l.Id == targetId) is not { } lib ? null
                    : new Node(objectId, top, lib.Name, true, await Items(viewer, lib).CountAsync(ct),
                        null, null, viewer.Profile.Id, "object.container.storageFolder");
            default:
                // Kinds "c" and "v" are looked up through the age filter, so a hidden item is
                // indistinguishable from a missing one.
                if (await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access)
                        .FirstOrDefaultAsync(i => i.Id == targetId, ct) is not { } item)
                    return null;
                // Seasons and episodes with a parent point back at that container's "c" ID. Every
                // other item points at its library's "l" ID.
                var parent = item.ParentId is { } par && item.Type is ItemType.Season or ItemType.Episode
                    ? $"{ProfileKey(viewer.Profile.Id)}/c/{par:N}" : $"{ProfileKey(viewer.Profile.Id)}/l/{item.LibraryId:N}";
                return await ToNodeAsync(item, parent, viewer, ct);
        }
    }

    private async Task<(List<Node>? Nodes, int Total)> ChildrenAsync(string objectId, List<Viewer> viewers,
        int start, int count, CancellationToken ct)
    {
        if (objectId == "0" && viewers.Count > 1)
        {
            // Several profiles, so several servers under the one root.
            var all = new List<Node>();
            foreach (var v in viewers)
                all.Add(new Node($"{ProfileKey(v.Profile.Id)}", "0", v.Profile.Name, true,
                    (await LibrariesAsync(v, ct)).Count, null, null, v.Profile.Id, "object.container.storageFolder"));
            // The profile list is small and built in memory, so paging happens here rather than in
            // the database.
            return (all.Skip(start).Take(count).ToList(), all.Count);
        }
        // With a single profile the root is that profile's folder.
        (Guid, string, Guid)? parsed = objectId == "0"
            ? (viewers[0].Profile.Id, "p", viewers[0].Profile.Id) : ParseId(objectId);
        if (parsed is not var (profileId, parsedKind, targetId)
            || viewers.FirstOrDefault(v => v.Profile.Id == profileId) is not { } viewer) return (null, 0);
        var prefix = ProfileKey(viewer.Profile.Id);

        if (parsedKind == "p")  // The profile's folder: its libraries.
        {
            var libraries = await LibrariesAsync(viewer, ct);
            var nodes = new List<Node>();
            // Each library's child count costs one extra count query using the same Items filter
            // the library listing uses.
            foreach (var lib in libraries.Skip(start).Take(count))
                nodes.Add(new Node($"{prefix}/l/{lib.Id:N}", objectId, lib.Name, true,
                    await Items(viewer, lib).CountAsync(ct), null, null, viewer.Profile.Id, "object.container.storageFolder"));
            return (nodes, libraries.Count);
        }
        if (parsedKind == "l")  // A library: its items.
        {
            var lib = (await LibrariesAsync(viewer, ct)).FirstOrDefault(l => l.Id == targetId);
            if (lib is null) return (null, 0);
            // The secondary order on Title keeps pages stable when sort titles tie. The total is
            // counted before paging.
            var query = Items(viewer, lib).OrderBy(i => i.SortTitle).ThenBy(i => i.Title);
            var total = await query.CountAsync(ct);
            return (await ToNodesAsync(query, objectId, start, count, viewer, ct), total);
        }
        if (parsedKind == "c")  // A show or season: episodes or seasons.
        {
            if (await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access)
                    .FirstOrDefaultAsync(i => i.Id == targetId, ct) is not { } container) return (null, 0);
            // Seasons are always listed, while other children need at least one file. They are
            // ordered by season number, episode number, then sort title.
            var query = AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access)
                .Where(i => i.ParentId == container.Id
                    && (i.Type == ItemType.Season || db.Files.Any(f => f.ItemId == i.Id)))
                .OrderBy(i => i.SeasonNumber).ThenBy(i => i.EpisodeNumber).ThenBy(i => i.SortTitle);
            var total = await query.CountAsync(ct);
            return (await ToNodesAsync(query, objectId, start, count, viewer, ct), total);
        }
        // Videos ("v") have no children, so they give an empty page with a total of 0 rather than
        // null.
        return ([], 0);
    }

    private async Task<List<Node>> ToNodesAsync(IQueryable<MediaItem> query, string parent,
        int start, int count, Viewer viewer, CancellationToken ct)
    {
        // Skip and Take run in the query, so only the requested page is loaded before each item
        // becomes a node.
        var items = await query.Skip(start).Take(count).ToListAsync(ct);
        var nodes = new List<Node>();
        foreach (var item in items) nodes.Add(await ToNodeAsync(item, parent, viewer, ct));
        return nodes;
    }

    private async Task<Node> ToNodeAsync(MediaItem item, string parent, Viewer viewer, CancellationToken ct)
    {
        var pid = ProfileKey(viewer.Profile.Id);
        if (item.Type is ItemType.Show or ItemType.Season)
        {
            // The child count includes every age-allowed item with this parent, without the file
            // check that ChildrenAsync applies.
            var count = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access)
                .CountAsync(i => i.ParentId == item.Id, ct);
            // A numbered season is titled "Seizoen 2" when the viewer language starts with "nl",
            // otherwise "Season 2". An unnumbered season keeps its own title.
            var title = item.Type == ItemType.Season && item.SeasonNumber is { } s
                ? viewer.Language.StartsWith("nl", StringComparison.Ordinal) ? $"Seizoen {s}" : $"Season {s}"
                : item.Title;
            return new Node($"{pid}/c/{item.Id:N}", parent, title, true, count, item, null, viewer.Profile.Id,
                item.Type == ItemType.Show ? "object.container.album.videoAlbum" : "object.container.storageFolder");
        }
        // Picks the file with the greatest height. With no file the node has no File, so Didl
        // writes no res element for it.
        var file = await db.Files.AsNoTracking().Where(f => f.ItemId == item.Id)
            .OrderByDescending(f => f.Height).FirstOrDefaultAsync(ct);
        // Episode 3 titled "Pilot" becomes "03. Pilot", and a movie "Heat" from 1995 becomes "Heat
        // (1995)". Other items keep their title.
        var title2 = item.Type == ItemType.Episode && item.EpisodeNumber is { } e ? $"{e:00}. {item.Title}"
            : item.Year is { } year && item.Type == ItemType.Movie ? $"{item.Title} ({year})" : item.Title;
        return new Node($"{pid}/v/{item.Id:N}", parent, title2, false, 0, item, file, viewer.Profile.Id,
            item.Type == ItemType.Movie ? "object.item.videoItem.movie"
                : item.Type == ItemType.MusicVideo ? "object.item.videoItem.musicVideoClip" : "object.item.videoItem");
    }

    /// <summary>
    /// Photo, music, audiobook and podcast libraries are never offered. Access filtering happens in
    /// memory after the name ordering.
    /// </summary>
    private async Task<List<Library>> LibrariesAsync(Viewer viewer, CancellationToken ct)
    {
        var all = await db.Libraries.AsNoTracking()
            .Where(l => l.Kind != LibraryKind.Photos && l.Kind != LibraryKind.Music
                && l.Kind != LibraryKind.Audiobooks && l.Kind != LibraryKind.Podcasts)
            .OrderBy(l => l.Name).ToListAsync(ct);
        return all.Where(l => viewer.Access.AllowsLibrary(l.Id)).ToList();
    }

    /// <summary>
    /// The default branch covers movie libraries and any kind not listed. In that branch, like the
    /// music video and other video branches, only items that have a file appear.
    /// </summary>
    private IQueryable<MediaItem> Items(Viewer viewer, Library lib)
    {
        var q = AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access).Where(i => i.LibraryId == lib.Id);
        return lib.Kind switch
        {
            // Series appear once, not once per stray episode file.
            LibraryKind.Shows => q.Where(i => i.Type == ItemType.Show),
            LibraryKind.MusicVideos => q.Where(i => i.Type == ItemType.MusicVideo
                && db.Files.Any(f => f.ItemId == i.Id)),
            LibraryKind.OtherVideos => q.Where(i => i.Type == ItemType.Extra
                && db.Files.Any(f => f.ItemId == i.Id)),
            _ => q.Where(i => i.Type == ItemType.Movie && db.Files.Any(f => f.ItemId == i.Id)),
        };
    }

    private static string ProfileKey(Guid profile) => profile.ToString("N");

    private static string Didl(Node n, List<Viewer> viewers, string baseUrl)
    {
        var sb = new StringBuilder();
        // Only the title needs escaping here, because IDs consist of hex digits and slashes and
        // counts are integers.
        var title = SecurityElement.Escape(n.Title)!;
        // Artwork is linked only when the item's Poster has more than one element, at
        // /dlna/art/<item id>.jpg.
        var art = n.Item?.Poster is { Length: > 1 } ? $"<upnp:albumArtURI dlna:profileID=\"JPEG_TN\">{baseUrl}/dlna/art/{n.Item.Id:N}.jpg</upnp:albumArtURI>" : "";
        if (n.Container)
        {
            sb.Append($"<container id=\"{n.Id}\" parentID=\"{n.ParentId}\" childCount=\"{n.ChildCount}\" restricted=\"1\" searchable=\"0\">")
              .Append($"<dc:title>{title}</dc:title><upnp:class>{n.Class}</upnp:class>{art}</container>");
            return sb.ToString();
        }
        sb.Append($"<item id=\"{n.Id}\" parentID=\"{n.ParentId}\" restricted=\"1\">")
          .Append($"<dc:title>{title}</dc:title><upnp:class>{n.Class}</upnp:class>{art}");
        // Only the year is known, so 1995 becomes "1995-01-01".
        if (n.Item?.Year is { } year) sb.Append($"<dc:date>{year:0000}-01-01</dc:date>");
        // The overview is trimmed to 500 characters before escaping, so the cut cannot split an
        // entity such as &amp;.
        if (n.Item?.Overview is { Length: > 0 } o) sb.Append($"<dc:description>{SecurityElement.Escape(o.Length > MaxPage ? o[..MaxPage] : o)}</dc:description>");
        if (n.File is { } f)
        {
            // Renderers that sniff by extension need the real one.
            var ext = System.IO.Path.GetExtension(f.Path).ToLowerInvariant();
            var mime = CastEndpoints.MimeOf(f.Path);
            // The URL carries the profile and file IDs, the two values FileAsync takes to re-check
            // access.
            var url = $"{baseUrl}/dlna/media/{n.ProfileId:N}/{f.Id:N}{ext}";
            var attrs = new StringBuilder($" protocolInfo=\"http-get:*:{mime}:{Flags}\" size=\"{f.Size}\"");
            if (f.DurationSeconds is { } d)
            {
                // For 5025.5 seconds this gives "1:23:45.000". Hours are not wrapped at 24, and
                // fractions are written as .000.
                var t = TimeSpan.FromSeconds(d);
                attrs.Append(CultureInfo.InvariantCulture, $" duration=\"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}.000\"");
            }
            if (f.Width is { } w && f.Height is { } h) attrs.Append(CultureInfo.InvariantCulture, $" resolution=\"{w}x{h}\"");
            // The stored bitrate is divided by 8, so 8000000 becomes 1000000.
            if (f.Bitrate is { } b) attrs.Append(CultureInfo.InvariantCulture, $" bitrate=\"{b / 8}\"");
            sb.Append($"<res{attrs}>{SecurityElement.Escape(url)}</res>");
            var viewer = viewers.First(v => v.Profile.Id == n.ProfileId);
            // Subtitles, in the way LG and Samsung expect to find them, picked by the profile's
            // preferred subtitle language.
            var subtitles = LibraryScanner.Deserialize(f.SubtitlesJson);
            // Prefers a text, non-forced track in the profile's subtitle language and falls back
            // to the first text, non-forced track. A preference of "none" suppresses both.
            var sub = subtitles.Where(s => s.IsText && !s.Forced).FirstOrDefault(
                          s => LanguageCodes.Same(s.Language, viewer.Profile.PreferredSubtitleLanguage))
                      ?? subtitles.FirstOrDefault(s => s.IsText && !s.Forced);
            if (sub is not null && viewer.Profile.PreferredSubtitleLanguage != "none")
            {
                // The subtitle is offered twice, as a plain res and as a sec:CaptionInfoEx
                // element, both pointing at the same .srt URL.
                var subUrl = SecurityElement.Escape($"{baseUrl}/dlna/sub/{n.ProfileId:N}/{f.Id:N}/{sub.Key}.srt")!;
                sb.Append($"<res protocolInfo=\"http-get:*:text/srt:*\">{subUrl}</res>");
                sb.Append($"<sec:CaptionInfoEx sec:type=\"srt\">{subUrl}</sec:CaptionInfoEx>");
            }
        }
        sb.Append("</item>");
        return sb.ToString();
    }

    /// <summary>
    /// Declares every prefix that Didl writes, including sec for CaptionInfoEx, so the fragments
    /// can be parsed as one document.
    /// </summary>
    private static string Wrap(string inner) =>
        "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
        "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\" xmlns:dlna=\"urn:schemas-dlna-org:metadata-1-0/\" " +
        "xmlns:sec=\"http://www.sec.co.kr/\">" + inner + "</DIDL-Lite>";

    /// <summary>The file behind a DLNA URL, provided its library and profile age limit are in
    /// range.</summary>
    public async Task<(MediaFile File, Viewer)?> FileAsync(Guid profile, Guid fileId, CancellationToken ct)
    {
        // Returns null unless the profile is a current viewer, the file exists, its item passes
        // the age filter, and its library is allowed.
        var viewers = await ViewersAsync(ct);
        var viewer = viewers.FirstOrDefault(v => v.Profile.Id == profile);
        var file = viewer is null ? null
            : await db.Files.AsNoTracking().FirstOrDefaultAsync(f => f.Id == fileId, ct);
        if (file is null || !await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer!.Access).AnyAsync(i => i.Id == file.ItemId, ct)
            || !viewer.Access.AllowsLibrary(file.LibraryId)) return null;
        return (file, viewer);
    }

    public async Task<MediaItem?> ArtworkItemAsync(Guid itemId, CancellationToken ct)
    {
        // Tries viewers in name order and returns the item from the first profile whose filter
        // allows it, or null if none does.
        foreach (var viewer in await ViewersAsync(ct))
            if (await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, viewer.Access).FirstOrDefaultAsync(i => i.Id == itemId, ct) is { } i)
                return i;
        return null;
    }

    /// <summary>Converts WebVTT to SubRip for renderers that only play the latter.</summary>
    internal static string VttToSrt(string vtt)
    {
        var sb = new StringBuilder();
        var nr = 0;
        // Cues are split on blank lines after CRLF normalisation. Blocks without "-->", such as
        // the WEBVTT header, are skipped, and cue identifiers above the timing line are dropped.
        foreach (var cue in vtt.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = cue.Trim('\n').Split('\n').ToList();
            var arrow = lines.FindIndex(l => l.Contains("-->"));
            if (arrow < 0) continue;
            var times = lines[arrow].Split("-->");
            // Cues are renumbered from 1 in output order, so skipped blocks leave no gaps.
            sb.Append(++nr).Append('\n').Append(Fix(times[0])).Append(" --> ").Append(Fix(times[1])).Append('\n');
            foreach (var text in lines.Skip(arrow + 1)) sb.Append(text).Append('\n');
            sb.Append('\n');
        }
        static string Fix(string t)  // "00:01.000" or "1:23:45.678 line:90%" -> SRT.
        {
            // "00:01.000" becomes "00:00:01,000", and "1:23:45.678 line:90%" becomes
            // "1:23:45,678", dropping the cue settings after the first space.
            t = t.Trim().Split(' ')[0].Replace('.', ',');
            return t.Count(c => c == ':') == 1 ? "00:" + t : t;
        }
        return sb.ToString();
    }

    public static XDocument LoadSoap(string body)
    {
        // SOAP already forbids DTDs; make that explicit rather than relying on defaults.
        using var r = XmlReader.Create(new StringReader(body),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // With DTDs prohibited, a body containing a DOCTYPE makes Load throw instead of being
        // parsed.
        return XDocument.Load(r);
    }

    /// <summary>
    /// Viewer pairs a profile with its effective access and UI language. BrowseResult carries the
    /// wrapped DIDL, the number returned and the total for paging.
    /// </summary>
    public sealed record Viewer(Profile Profile, Access Access, string Language);
    public sealed record BrowseResult(string Didl, int Returned, int Total);
    private sealed record Node(string Id, string ParentId, string Title, bool Container, int ChildCount,
        MediaItem? Item, MediaFile? File, Guid ProfileId, string Class);
}
