using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;

namespace Marquee.Server.Federation;

/// <summary>
/// Where a linked server puts its backups. One folder per link under the data
/// folder: a partner's archive is not a library, and it disappears with the
/// link. Names are checked before they are used, so a name with a slash never
/// reaches the file system.
/// </summary>
public static class PeerBackupStore
{
    public const string FolderName = "linked-backups";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public static string Folder(AppPaths paths, Guid linkId) =>
        Path.Combine(paths.Data, FolderName, linkId.ToString("N"));

    /// <summary>
    /// Valid means 1 to 120 characters, a backup archive name or a probe, only ASCII letters,
    /// digits, '-', '.' or '_', and no "..".
    /// </summary>
    public static bool IsValidName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 120) return false;
        // A backup archive name, or a write probe.
        if (BackupArchive.TryParseName(name, out _, out _) || IsProbe(name))
            return name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
                && !name.Contains("..", StringComparison.Ordinal);
        return false;
    }

    /// <summary>A write probe: a tiny file that proves the folder is writable.</summary>
    public static bool IsProbe(string name) =>
        name.Length == 6 + 32 + 4
        && name.StartsWith("probe-", StringComparison.Ordinal)
        && name.EndsWith(".txt", StringComparison.Ordinal)
        && name[6..^4].All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// Moves one link's files into another link's folder, replacing files of
    /// the same name, and removes the old folder.
    /// </summary>
    public static int Move(AppPaths paths, Guid fromLinkId, Guid toLinkId)
    {
        var from = Folder(paths, fromLinkId);
        // Returns the number of files moved, which is 0 when the source folder does not exist.
        if (!Directory.Exists(from)) return 0;
        var to = Folder(paths, toLinkId);
        Directory.CreateDirectory(to);
        var moved = 0;
        foreach (var file in Directory.EnumerateFiles(from))
        {
            // Only top-level files are moved. A file with the same name in the target is replaced.
            File.Move(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
            moved++;
        }
        // The recursive delete also removes any subfolders, which were not moved.
        Directory.Delete(from, recursive: true);
        return moved;
    }

    public static IReadOnlyList<RemoteFile> List(AppPaths paths, Guid linkId)
    {
        var dir = new DirectoryInfo(Folder(paths, linkId));
        if (!dir.Exists) return [];
        // Files with invalid names are left out of the list.
        return dir.EnumerateFiles()
            .Where(f => IsValidName(f.Name))
            .Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc))
            .OrderBy(f => f.Name)
            .ToList();
    }

    public static long UsedBytes(AppPaths paths, Guid linkId)
    {
        var dir = new DirectoryInfo(Folder(paths, linkId));
        // Counts every top-level file, whatever its name.
        return dir.Exists ? dir.EnumerateFiles().Sum(f => f.Length) : 0;
    }

    public static void DeleteAll(AppPaths paths, Guid linkId)
    {
        var folder = Folder(paths, linkId);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }
}
