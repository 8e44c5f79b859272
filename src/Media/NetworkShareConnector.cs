using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>
/// Authenticates with network share roots on demand.  Stored domain credentials
/// are handed to Windows (WNetAddConnection2) before the first scan or request
/// that touches a UNC path, so library folders on a NAS work without configuring
/// the account that runs the service.  On other platforms system mounts and
/// kernel mount credentials apply; nothing to do here.
/// </summary>
public sealed class NetworkShareConnector(IServiceScopeFactory scopes, ILogger<NetworkShareConnector> logger)
{
    /// <summary>
    /// Share root mapped to the UTC time of its last successful connection; keys ignore case, so
    /// differently cased roots share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _connected = new(StringComparer.OrdinalIgnoreCase);

    #region Windows calls

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope, Type, DisplayType, Usage;
        /// <summary>
        /// Field order must match the Windows NETRESOURCE layout, and Unicode strings match the W
        /// entry points.
        /// </summary>
        public string LocalName, RemoteName, Comment, Provider;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource resource, string password, string username, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags,
        [MarshalAs(UnmanagedType.Bool)] bool force);

    #endregion

    public static bool IsUnc(string path) =>
        path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>\\server\share from \\server\share\folder\file.</summary>
    public static string? ShareRoot(string path)
    {
        if (!IsUnc(path)) return null;
        // "//nas/media/films" becomes "\\nas\media"; a path with only a server, such as "\\nas",
        // yields null.
        var parts = path.Replace('/', '\\').TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 ? null : "\\\\" + parts[0] + "\\" + parts[1];
    }

    /// Connect once per share, then trust the connection for ten minutes before
    /// connecting again with the stored credentials.
    public async Task EnsureConnectedAsync(string path, CancellationToken ct)
    {
        var root = ShareRoot(path);
        if (root == null) return;
        // Only successes are cached, so a failed share is looked up and retried on every call
        // until one succeeds.
        if (_connected.TryGetValue(root, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(10)) return;

        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MarqueeDb>();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();

        var share = await db.NetworkShares.AsNoTracking().FirstOrDefaultAsync(s => s.Root == root, ct);
        if (share?.Username == null) return; // nothing stored: rely on the ambient identity

        var error = Connect(root, share.Username, settings.Unprotect(share.ProtectedPassword));
        if (error == null)
        {
            _connected[root] = DateTime.UtcNow;
            return;
        }
        logger.LogWarning("Could not connect {Share}: {Error}", root, error);
    }

    /// Re-attempt with fresh credentials after the user corrects the password.
    public void Forget(string root) => _connected.TryRemove(root, out _);

    /// <summary>Test credentials and folder access without touching the connection cache.</summary>
    public static string? Test(string path, string? username, string? password)
    {
        var root = ShareRoot(path);
        // Without a username no sign-in is attempted; only folder access is checked.
        if (root != null && username != null)
        {
            var probe = Connect(root, username, password);
            if (probe != null) return probe;
        }
        try
        {
            if (!Directory.Exists(path)) return "folder_not_found";
            // Exists alone does not prove the folder can be listed; reading one entry makes a
            // denied listing throw here.
            _ = Directory.EnumerateFileSystemEntries(path).Take(1).ToList();
            return null;
        }
        catch (UnauthorizedAccessException) { return "access_denied"; }
        catch (IOException ex) { return ex.Message; }
    }

    /// Authenticate with explicit credentials and refresh the process cache on success.
    public string? ConnectWith(string path, string username, string password)
    {
        var root = ShareRoot(path);
        if (root == null) return "invalid_share_path";
        var error = Connect(root, username, password);
        // A failure leaves any earlier cache entry for this root in place.
        if (error == null) _connected[root] = DateTime.UtcNow;
        return error;
    }

    /// Returns null on success, otherwise a short reason.
    private static string? Connect(string root, string username, string? password)
    {
        // Elsewhere this always reports success without contacting the share, so Test relies on
        // the directory check alone.
        if (!OperatingSystem.IsWindows()) return null;
        var resource = new NetResource { Type = 1, RemoteName = root }; // RESOURCETYPE_DISK
        var status = WNetAddConnection2(ref resource, password, username, 0x4); // CONNECT_TEMPORARY
        if (status == 1219) // a connection already exists under another credential: replace it
        {
            // Forcing the cancel drops the existing connection even if files are open on it; flag
            // 0 leaves the user profile untouched.
            WNetCancelConnection2(root, 0, true);
            status = WNetAddConnection2(ref resource, password, username, 0x4);
        }
        return status switch
        {
            0 or 85 => null, // 85: this process already holds a connection (e.g. service restart) - fine
            5 or 86 or 1326 => "access_denied",
            53 or 67 or 1222 => "share_not_found",
            1219 => "share_conflict",
            _ => "Windows error " + status
        };
    }
}
