using System.Security.Claims;

using Marquee.Server.Auth;
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media
{
    public static partial class BrowseEndpoints
    {
        /// <summary>Every library the caller may see, ordered by sort order and then by name, each
        /// with the number of titles it holds. The count is one property projection grouped by
        /// library, with no entity materialisation, and it covers only titles the caller's age gate
        /// allows.</summary>
        public static async Task<IResult> Libraries(MarqueeDb db, ClaimsPrincipal principal, CancellationToken ct)
        {
            var layout = await LoadLayoutAsync(db, AuthHelpers.ProfileId(principal).Value, ct);
            var access = AccessClaims.Access(principal);
            var libraries = (await db.Libraries.AsNoTracking().OrderBy(l => l.SortOrder).ThenBy(l => l.Name)
                    .ToListAsync(ct))
                .Where(l => access.AllowsLibrary(l.Id))
                .ToList();
            // Only these title types are counted, so episodes never add to a library's count. A
            // library with no allowed titles reports 0.
            var counts = await AgeFilter.AllowedFor(db.Items.AsNoTracking(), db, AccessClaims.Access(principal))
                .Where(i => i.Type == ItemType.Movie || i.Type == ItemType.Show || i.Type == ItemType.MusicVideo
                    || i.Type == ItemType.Album || i.Type == ItemType.MusicAlbum)
                .GroupBy(i => i.LibraryId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count, ct);
            // hidden is null, not false, when the profile has no layout or no hidden list.
            return Results.Ok(libraries.Select(l => new
            {
                id = l.Id,
                name = l.Name,
                kind = l.Kind,
                titleCount = counts.GetValueOrDefault(l.Id),
                hasGenres = l.Kind != LibraryKind.Music,
                hidden = layout?.HiddenLibraries?.Contains(l.Id)
            }));
        }

        /// <summary>One library's technical facets: for each resolution, video codec, HDR format and
        /// audio tag, how many titles have at least one file with it. In a TV library, episodes
        /// count towards their show.</summary>
        public static async Task<IResult> Facets(Guid id, MarqueeDb db, CancellationToken ct, ClaimsPrincipal principal)
        {
            var library = await db.Libraries.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct);
            // A library the caller may not see gets the same answer as a missing one.
            if (library == null || !AccessClaims.Access(principal).AllowsLibrary(library.Id))
                return Results.NotFound();

            var files = await db.Files.AsNoTracking()
                .Where(f => f.LibraryId == id)
                .Select(f => new { f.ItemId, f.Width, f.Height, f.VideoCodec, f.DynamicRange, f.AudioTags })
                .ToListAsync(ct);

            // Maps each file's item to the title it counts towards.
            var titleOf = library.Kind == LibraryKind.Shows
                ? await db.Items.AsNoTracking()
                    .Where(i => i.LibraryId == id && i.Type == ItemType.Episode && i.ShowId != null)
                    .ToDictionaryAsync(i => i.Id, i => i.ShowId!.Value, ct)
                : files.Select(f => f.ItemId).Distinct().ToDictionary(x => x, x => x);

            // Each facet value holds a set of titles, so a title counts once per value however
            // many files have it. For example, a show whose three episodes are all HEVC adds 1 to
            // HEVC.
            var resolution = new Dictionary<string, HashSet<Guid>>();
            var codec = new Dictionary<string, HashSet<Guid>>();
            var hdr = new Dictionary<string, HashSet<Guid>>();
            var audio = new Dictionary<string, HashSet<Guid>>();
            foreach (var f in files)
            {
                // In a TV library only files of episodes that have a show are counted, and they
                // count towards that show. Files on any other item are skipped. In other libraries
                // every file's item stands for itself.
                if (!titleOf.TryGetValue(f.ItemId, out var title))
                    continue;
                if (f.Height.HasValue)
                    AddFacet(resolution, MediaTags.Resolution(f.Width, f.Height), title);
                if (f.VideoCodec is { } videoCodec)
                    AddFacet(codec, videoCodec, title);
                // Any range other than SDR counts as HDR. DV also counts under its own dv key, so
                // one file can raise both.
                if (f.DynamicRange is { } range && range != "SDR")
                {
                    AddFacet(hdr, "hdr", title);
                    if (range == "DV")
                        AddFacet(hdr, "dv", title);
                }
                foreach (var tag in f.AudioTags)
                    AddFacet(audio, tag, title);
            }

            return Results.Ok(new
            {
                resolution = FacetCounts(resolution),
                codec = FacetCounts(codec),
                hdr = FacetCounts(hdr),
                audio = FacetCounts(audio)
            });
        }
    }
}
