/*
 * Runs remote backup storage against one linked peer by sending each operation through the
 * federation service to routes under /api/peer/backups, with the archive name URL-escaped as the
 * last path segment. The service and the link are fixed at construction and shared by every call.
 * ConnectAsync only checks the peer, and the other methods do not call it themselves. Each
 * non-success status becomes an IOException naming the peer and the HTTP code.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Marquee.Server.Backup;
using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Federation;

/// <summary>
/// Backup storage on a linked peer server: archives are uploaded, downloaded, listed
/// and deleted through the peer's backup endpoints. Every transfer streams the file
/// right through, so neither side keeps a whole archive in memory.
/// </summary>
public sealed class PeerRemoteStorage : IRemoteStorage
{
    private readonly FederationService _federation;
    private readonly LinkedServer _link;

    public PeerRemoteStorage(FederationService federation, LinkedServer link)
    {
        _federation = federation;
        _link = link;
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        // A null hello counts as unreachable, and the link's LastError gives the reason, or the
        // word unreachable when it has none.
        var hello = await _federation.HelloAsync(_link, ct) ??
            throw new IOException(_link.Name + " can't be reached (" + (_link.LastError ?? "unreachable") + ").");
        if (!hello.AcceptsBackups)
            throw new IOException(_link.Name + " doesn't store backups for this server. Its admin can switch that on under Admin → Linked servers.");
    }

    public async Task UploadAsync(string localPath, string name, CancellationToken ct)
    {
        await using var file = File.OpenRead(localPath);
        // The request body is read from the open file in 1 MiB (1 << 20 bytes) buffers rather than
        // loaded whole.
        using var content = new StreamContent(file, 1 << 20);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // Taking the length from the file sends the peer an exact size with the request.
        content.Headers.ContentLength = file.Length;
        using var res = await _federation.SendAsync(_link, HttpMethod.Put,
            "/api/peer/backups/" + Uri.EscapeDataString(name), content, null, ct);
        // Status 507 is reported as the peer's quota being full, ahead of the generic failure
        // check.
        if (res.StatusCode == HttpStatusCode.InsufficientStorage)
            throw new IOException(_link.Name + " has no room left for this backup (quota reached).");
        if (!res.IsSuccessStatusCode)
            throw new IOException($"{_link.Name} refused the backup (HTTP {(int)res.StatusCode}).");
    }

    public async Task DownloadAsync(string name, string localPath, CancellationToken ct)
    {
        using var res = await _federation.SendAsync(_link, HttpMethod.Get,
            "/api/peer/backups/" + Uri.EscapeDataString(name), null, null, ct,
            HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode)
            throw new IOException($"Download of {name} from {_link.Name} failed (HTTP {(int)res.StatusCode}).");
        // The file is only created after the status check, so a failed download leaves no file at
        // localPath.
        await using var file = File.Create(localPath);
        await res.Content.CopyToAsync(file, ct);
    }

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(CancellationToken ct)
    {
        using var res = await _federation.SendAsync(_link, HttpMethod.Get,
            "/api/peer/backups", null, null, ct);
        if (!res.IsSuccessStatusCode)
            throw new IOException($"{_link.Name} didn't list the backups (HTTP {(int)res.StatusCode}).");
        var list = await res.Content.ReadFromJsonAsync<List<RemoteFile>>(SettingsService.Json, ct);
        // A JSON null body yields an empty list rather than null.
        return list ?? new List<RemoteFile>();
    }

    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        using var res = await _federation.SendAsync(_link, HttpMethod.Delete,
            "/api/peer/backups/" + Uri.EscapeDataString(name), null, null, ct);
        // A 404 counts as success, so deleting a name the peer no longer has does not throw.
        if (!res.IsSuccessStatusCode && res.StatusCode != HttpStatusCode.NotFound)
            throw new IOException($"{_link.Name} didn't delete {name} (HTTP {(int)res.StatusCode}).");
    }

    /// <summary>
    /// Nothing is released here, and the service and link passed in are left as they are.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
