using Marquee.Server.Data;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Marquee.Server.Backup;

/// <summary>One file on a backup target, as listed there.</summary>
public sealed record RemoteFile(string Name, long Size, DateTime ModifiedUtc);

/// <summary>The unprotected secrets of a target, for the one connection that needs them.</summary>
public sealed record RemoteCredentials(string? Password, string? PrivateKey, string? PrivateKeyPassphrase);

/// <summary>A restore staged under <c>restore-pending</c>: the archive asked for and the chain that rebuilds it, oldest first.</summary>
public sealed record RestorePlan(string Archive, List<string> Chain, DateTime StagedAtUtc);

/// <summary>
/// Where backup archives are kept. Names are plain file names, never paths; the storage
/// decides the folder. Connect first, then any number of calls, then dispose.
/// </summary>
public interface IRemoteStorage : IAsyncDisposable
{
    Task ConnectAsync(CancellationToken ct);
    Task UploadAsync(string localPath, string name, CancellationToken ct);
    Task DownloadAsync(string name, string localPath, CancellationToken ct);
    Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct);
    Task DeleteAsync(string name, CancellationToken ct);
}

/// <summary>
/// A folder as backup target: a local or mounted path, or a network share that
/// <paramref name="connect"/> attaches first. Uploads go to a ".partial" name and are renamed
/// once complete, so a broken copy never takes an archive's name.
/// </summary>
public sealed class FolderStorage(string root, Func<CancellationToken, Task>? connect) : IRemoteStorage
{
    public async Task ConnectAsync(CancellationToken ct)
    {
        if (connect != null) await connect(ct);
        Directory.CreateDirectory(root);
    }

    public async Task UploadAsync(string localPath, string name, CancellationToken ct)
    {
        var target = PathOf(name);
        var temp = target + ".partial";
        try
        {
            await using (var source = File.OpenRead(localPath))
            await using (var sink = File.Create(temp))
                await source.CopyToAsync(sink, 1 << 20, ct);
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }

    public async Task DownloadAsync(string name, string localPath, CancellationToken ct)
    {
        await using var source = File.OpenRead(PathOf(name));
        await using var sink = File.Create(localPath);
        await source.CopyToAsync(sink, 1 << 20, ct);
    }

    public Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        var dir = new DirectoryInfo(root);
        IReadOnlyList<RemoteFile> files = dir.Exists
            ? dir.EnumerateFiles().Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc)).ToList()
            : [];
        return Task.FromResult(files);
    }

    /// <summary>A file that is already gone counts as deleted.</summary>
    public Task DeleteAsync(string name, CancellationToken ct)
    {
        File.Delete(PathOf(name));
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private string PathOf(string name) => Path.Combine(root, RemoteStorageFactory.CheckName(name));
}

/// <summary>Builds the storage of the connection targets (everything but folders and linked servers).</summary>
public static class RemoteStorageFactory
{
    public static IRemoteStorage Create(BackupTarget target, RemoteCredentials credentials, Action<string> pinHostKey) =>
        target.Protocol switch
        {
            RemoteProtocol.Scp => new SshStorage(target, credentials, pinHostKey),
            _ => throw new NotSupportedException($"Backup targets of kind {target.Protocol} are not opened here.")
        };

    /// <summary>The port a protocol listens on when the target names none; 0 where there is no port.</summary>
    public static int DefaultPort(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Scp => 22,
        _ => 0
    };

    /// <summary>A name is one plain file name: no folder part, no "..".</summary>
    internal static string CheckName(string name) =>
        name.Length == 0 || name != Path.GetFileName(name) || name.Contains('/') || name.Contains('\\') || name.Contains("..")
            ? throw new ArgumentException("Invalid backup file name: " + name)
            : name;
}

/// <summary>
/// An SSH server as backup target, with the files moved over its SFTP channel. The server's
/// host key is pinned on the first connection (<c>SHA256:</c> fingerprint) and must match on
/// every later one. Login by password, by private key, or both.
/// </summary>
internal sealed class SshStorage : IRemoteStorage
{
    private readonly SftpClient _client;
    private readonly string _folder;
    private bool _keyRefused;

    public SshStorage(BackupTarget target, RemoteCredentials credentials, Action<string> pinHostKey)
    {
        var methods = new List<AuthenticationMethod>();
        if (!string.IsNullOrEmpty(credentials.PrivateKey))
        {
            using var key = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(credentials.PrivateKey));
            methods.Add(new PrivateKeyAuthenticationMethod(target.Username,
                string.IsNullOrEmpty(credentials.PrivateKeyPassphrase)
                    ? new PrivateKeyFile(key)
                    : new PrivateKeyFile(key, credentials.PrivateKeyPassphrase)));
        }
        if (!string.IsNullOrEmpty(credentials.Password))
            methods.Add(new PasswordAuthenticationMethod(target.Username, credentials.Password));

        var port = target.Port > 0 ? target.Port : RemoteStorageFactory.DefaultPort(RemoteProtocol.Scp);
        _client = new SftpClient(new Renci.SshNet.ConnectionInfo(target.Host, port, target.Username, methods.ToArray()));
        _folder = string.IsNullOrWhiteSpace(target.RemotePath) ? "." : target.RemotePath.TrimEnd('/');
        if (_folder.Length == 0) _folder = "/";

        var pinned = target.HostKeyFingerprint;
        _client.HostKeyReceived += (_, e) =>
        {
            var seen = "SHA256:" + e.FingerPrintSHA256;
            if (pinned == null)
            {
                pinHostKey(seen);
                pinned = seen;
                e.CanTrust = true;
            }
            else
                _keyRefused = !(e.CanTrust = string.Equals(pinned, seen, StringComparison.Ordinal));
        };
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        try
        {
            await _client.ConnectAsync(ct);
        }
        catch (SshConnectionException ex) when (_keyRefused)
        {
            throw new IOException("The SSH server's host key no longer matches the pinned one. If the server was reinstalled, reset the host key of this target.", ex);
        }
        if (!await _client.ExistsAsync(_folder, ct))
            await CreateFoldersAsync(ct);
    }

    public async Task UploadAsync(string localPath, string name, CancellationToken ct)
    {
        var target = PathOf(name);
        var temp = target + ".partial";
        await using (var source = File.OpenRead(localPath))
            await _client.UploadFileAsync(source, temp, ct);
        if (await _client.ExistsAsync(target, ct)) await _client.DeleteFileAsync(target, ct);
        await _client.RenameFileAsync(temp, target, ct);
    }

    public async Task DownloadAsync(string name, string localPath, CancellationToken ct)
    {
        await using var sink = File.Create(localPath);
        await _client.DownloadFileAsync(PathOf(name), sink, ct);
    }

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        var files = new List<RemoteFile>();
        await foreach (var f in _client.ListDirectoryAsync(_folder, ct))
            if (f.IsRegularFile)
                files.Add(new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc));
        return files;
    }

    /// <summary>A file that is already gone counts as deleted.</summary>
    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        var path = PathOf(name);
        if (await _client.ExistsAsync(path, ct)) await _client.DeleteFileAsync(path, ct);
    }

    public ValueTask DisposeAsync()
    {
        if (_client.IsConnected) _client.Disconnect();
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Creates the target folder and any missing parents, one level at a time.</summary>
    private async Task CreateFoldersAsync(CancellationToken ct)
    {
        var path = _folder.StartsWith('/') ? "" : ".";
        foreach (var part in _folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = path + "/" + part;
            if (!await _client.ExistsAsync(path, ct))
                await _client.CreateDirectoryAsync(path, ct);
        }
    }

    private string PathOf(string name) => _folder.TrimEnd('/') + "/" + RemoteStorageFactory.CheckName(name);
}
