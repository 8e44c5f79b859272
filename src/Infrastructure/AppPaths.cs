namespace Marquee.Server.Infrastructure;

using System;
using System.IO;

/// <summary>This install's data home and its handful of folders. Everything the server writes lands under it.</summary>
public sealed class AppPaths
{
    public AppPaths(string dataDirectory)
    {
        // A relative path resolves against the current working directory, so every derived path
        // below is absolute.
        this.Data = Path.GetFullPath(dataDirectory);
        // The data home is created first, then the subfolders. RestorePending is not created here.
        Directory.CreateDirectory(this.Data);
        // The folders the server writes into.
        foreach (string dir in new[] { this.Keys, this.Cache, this.Artwork, this.Subtitles,
            this.Transcode, this.BackupStaging, this.BackupState, this.Updates, this.Logs })
        {
            Directory.CreateDirectory(dir);
        }
    }

    /// <summary>This install's data home.</summary>
    public string Data { get; }

    /// <summary>marquee.db -- the server's database.</summary>
    public string Database => Path.Combine(this.Data, "marquee.db");

    /// <summary>server.json -- the server's settings file.</summary>
    public string ServerConfig => Path.Combine(this.Data, "server.json");

    /// <summary>The key directory.</summary>
    public string Keys => Path.Combine(this.Data, "keys");

    public string Cache => Path.Combine(this.Data, "cache");
    public string Artwork => Path.Combine(this.Cache, "artwork");
    public string Subtitles => Path.Combine(this.Data, "subtitles");
    public string Transcode => Path.Combine(this.Data, "transcode");

    /// <summary>Scratch space for backup snapshots being built; never backed up.</summary>
    public string BackupStaging => Path.Combine(this.Data, "backup-staging");

    /// <summary>The backup job's own records, kept locally on this machine; never backed up.</summary>
    public string BackupState => Path.Combine(this.Data, "backup-state");

    /// <summary>The restore hand-off: a snapshot waiting to be applied.</summary>
    public string RestorePending => Path.Combine(this.Data, "restore-pending");
    public string Updates => Path.Combine(this.Data, "updates");
    public string Logs => Path.Combine(this.Data, "logs");

    /// <summary>What a backup leaves out of the data home: the live database and its SQLite sidecars (the database
    /// is taken through the API instead), the backup's own folders, and folders that are left out by name.</summary>
    public static readonly string[] BackupExclusions = new[]
    {
        "marquee.db", "marquee.db-wal", "marquee.db-shm", // the live database; the backup takes a copy through the API
        "backup-staging", "backup-state", "restore-pending", // the backup's own folders
        "updates", "logs", "transcode", "linked-backups", "recordings", // left out by name
    };

    /// <summary>
    /// Finds this install's data home: NOFLIX_DATA first, then the older MARQUEE_DATA, then the machine-wide
    /// application data folder (see PickRoot).
    /// </summary>
    public static AppPaths Resolve()
    {
        string? fromEnv = Environment.GetEnvironmentVariable("NOFLIX_DATA")
            ?? Environment.GetEnvironmentVariable("MARQUEE_DATA");
        // A set but blank NOFLIX_DATA does not fall back to MARQUEE_DATA, because ?? only skips
        // null; the blank value falls through to the machine-wide folder.
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return new AppPaths(fromEnv);
        }

        // Windows uses the machine-wide folder; elsewhere this is the per-user local data folder.
        string machineWide = Environment.GetFolderPath(
            OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.CommonApplicationData // C:\ProgramData
                : Environment.SpecialFolder.LocalApplicationData); // ~/.local/share
        return new AppPaths(PickRoot(machineWide, OperatingSystem.IsWindows()));
    }

    /// <summary>The current name's folder unless only the old name's folder holds a database.</summary>
    internal static string PickRoot(string parent, bool windows)
    {
        // Windows uses capitalised folder names, other systems lowercase ones.
        string current = Path.Combine(parent, windows ? "NO-Flix" : "no-flix");
        string old = Path.Combine(parent, windows ? "Marquee" : "marquee");
        // Example: current has no marquee.db and old has one, so old is used. If both have one, or
        // neither does, current is used.
        return File.Exists(Path.Combine(current, "marquee.db"))
            || !File.Exists(Path.Combine(old, "marquee.db"))
                ? current
                : old; // only the old folder holds data
    }
}
