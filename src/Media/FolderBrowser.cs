using Marquee.Server.Data;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static class FolderBrowser
{
    /// <summary>
    /// Upper bound on folders returned per listing, so a huge directory can't produce an unbounded
    /// response.
    /// </summary>
    const int MaxFolders = 1000;

    /// <summary>Admin route on the shared admin group — NOT public. This reads the
    /// server filesystem and the request's Path is an absolute filesystem path: an
    /// anonymous caller on a public-browse box could enumerate (and probe) arbitrary
    /// paths on the host.</summary>
    public static void MapFolderBrowser(this RouteGroupBuilder admin)
    {
        admin.MapGet("/folders/browse", async (string? path, MarqueeDb db, NetworkShareConnector shares, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // No path yet: the jump list. This machine's drives first, then the
                // known shares, then the shares already holding a library folder (so
                // a UNC media root added before this picker still appears).
                var known = await db.NetworkShares
                    .AsNoTracking()
                    .OrderBy(s => s.Root)
                    .Select(s => s.Root)
                    .ToListAsync(ct);
                var fromLibraries = await db.Libraries
                    .AsNoTracking()
                    .Select(l => l.Folders)
                    .ToListAsync(ct);
                return Results.Ok(new Listing(null, null, Roots(known, fromLibraries.SelectMany(f => f))));
            }

            var full = path.Trim();
            // A relative path would resolve against the server's working directory. It gets an
            // empty listing with an error code instead.
            if (!Path.IsPathFullyQualified(full) && !NetworkShareConnector.IsUnc(full))
                return Results.Ok(new Listing(full, null, new List<Entry>(), "folder_not_absolute"));

            // Mount (and remember) a UNC share as we step into it, so the same
            // share stops prompting everywhere — libraries included.
            await shares.EnsureConnectedAsync(full, ct);
            // The share is connected before listing, so the enumeration below can reach it.
            return Results.Ok(List(full));
        });
    }

    /// <summary>The list's roots: this machine's drives, then the known shares, then
    /// the share of any library folder that isn't listed yet.</summary>
    internal static List<Entry> Roots(
        IEnumerable<string> shareRoots, IEnumerable<string> libraryFolders)
    {
        var roots = new List<Entry>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Reading IsReady or VolumeLabel can throw IOException. The catch below then
                    // skips that drive rather than failing the whole jump list.
                    if (!drive.IsReady || drive.DriveType is DriveType.CDRom or DriveType.Ram)
                        continue; // an empty tray is a prompt, not a root
                    var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
                    roots.Add(new Entry(
                        drive.Name.TrimEnd('\\'),
                        drive.RootDirectory.FullName,
                        drive.DriveType == DriveType.Network ? "network" : "drive",
                        label));
                }
                catch (IOException) { }
            }
        }
        else
        {
            roots.Add(new Entry("/", "/", "drive", null));
        }

        foreach (var share in shareRoots)
            roots.Add(new Entry(share, share, "share", null));

        // A library folder on a share that was never added here still surfaces its
        // share root, so it can be browsed from here as well.
        foreach (var share in libraryFolders.Select(NetworkShareConnector.ShareRoot).OfType<string>()
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Case-insensitive, so a share already present as a drive or known share is not listed
            // twice.
            if (!roots.Any(r => string.Equals(r.Path, share, StringComparison.OrdinalIgnoreCase)))
                roots.Add(new Entry(share, share, "share", null));
        }

        return roots;
    }

    internal static Listing List(string path)
    {
        var parent = Parent(path);

        try
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
                return new Listing(path, parent, new List<Entry>(), "not_found");

            const FileAttributes skip = FileAttributes.Hidden | FileAttributes.System;
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = skip };

            // The cap is applied in enumeration order, before sorting. One extra folder is read
            // only to detect truncation. With 1500 subfolders, 1001 are read, Truncated is true,
            // and the first 1000 found are shown sorted, not the first 1000 alphabetically.
            var subs = dir.EnumerateDirectories("*", options)
                .Where(d => !d.Name.StartsWith('.') && !d.Name.StartsWith('$'))
                .Select(d => new Entry(d.Name, d.FullName, "folder", null))
                .Take(MaxFolders + 1)
                .ToList();
            var truncated = subs.Count > MaxFolders;

            var folders = subs
                .Take(MaxFolders)
                .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // dir.FullName echoes the normalized form of the requested path.
            return new Listing(dir.FullName, parent, folders, null, truncated);
        }
        catch (UnauthorizedAccessException)
        {
            return new Listing(path, parent, new List<Entry>(), "access_denied");
        }
        catch (IOException)
        {
            return new Listing(path, parent, new List<Entry>(), "unreachable");
        }
    }

    internal static string? Parent(string path)
    {
        // Path.GetDirectoryName("/") and "C:\" both return null — which is right,
        // they're already the top. Strip the separator first so "/media/" steps to "/".
        var trimmed = path.Length > 3 ? path.TrimEnd('\\', '/') : path;

        // Stop at the share root — there is nothing to browse above a share.
        if (NetworkShareConnector.IsUnc(trimmed))
        {
            var share = NetworkShareConnector.ShareRoot(trimmed);
            // When the path equals its own share root (slashes folded to backslashes, case
            // ignored), it is the share itself. A path whose share root can't be found also gets
            // no parent.
            if (share is null || string.Equals(share, trimmed.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
                return null;
        }

        return Path.GetDirectoryName(trimmed);
    }

    public sealed record Entry(string Name, string Path, string Kind, string? Detail = null);
    public sealed record Listing(string? Path, string? Parent, List<Entry> Folders, string? Error = null, bool Truncated = false);
}
