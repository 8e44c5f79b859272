/*
 * A hosted loop reads the DLNA settings in a fresh scope every 15 seconds. While the server is on,
 * it binds UDP port 1900, joins the SSDP multicast group on each local IPv4 address, and stays in
 * an announce-and-answer loop. That loop re-reads the settings every 30 seconds and returns once
 * the server is switched off or its device id changes. Closing the socket then sends byebye for
 * every notification type. Alive notices go out at once and then every 15 minutes, and each
 * M-SEARCH with a matching ST gets one unicast reply per matching type.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Marquee.Server.Cast;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Dlna;

/// <summary>
/// Makes the DLNA media server visible to TVs: NOTIFY alive on the SSDP multicast group (239.255.255.250:1900)
/// every 15 minutes and answers to M-SEARCH, byebye when it goes off. It sends nothing, and holds no socket,
/// while the DLNA server is switched off, which is the default.
/// </summary>
public sealed class SsdpAdvertiser(IServiceScopeFactory scopes, ServerConfig config, ILogger<SsdpAdvertiser> log) : BackgroundService
{
    /// <summary>
    /// The SSDP multicast address and port.
    /// </summary>
    private static readonly IPEndPoint Group = new(IPAddress.Parse("239.255.255.250"), 1900);
    /// <summary>
    /// The CACHE-CONTROL max-age of 1800 seconds is twice this period.
    /// </summary>
    private static readonly TimeSpan AliveEvery = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The pattern binds only a non-null id, so no socket is opened while the server is
                // off.
                if (await EnabledDeviceIdAsync(stoppingToken) is { } id) await AdvertiseAsync(id, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "SSDP advertising failed"); }
            // The delay follows failures as well as a normal return, so a switch-on is noticed
            // within about 15 seconds and a failed bind is retried at that pace.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
    }

    /// <summary>The device id while the DLNA server is on; null while it is off.</summary>
    private async Task<string?> EnabledDeviceIdAsync(CancellationToken ct)
    {
        // Each check uses its own scope, which is disposed once the settings are read.
        await using var scope = scopes.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
        if (!(await settings.GetAsync<DlnaServerSettings>(ct)).Enabled) return null;
        return (await DlnaServer.SettingsAsync(settings, ct)).DeviceId;
    }

    /// <summary>Announces and answers until the server is switched off (or its id changes), then says byebye.</summary>
    private async Task AdvertiseAsync(string id, CancellationToken ct)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress lets this bind to port 1900 succeed alongside other SSDP listeners on the
        // same host.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
        // The address list is fixed for this run, so interfaces that appear later are used only
        // after the loop restarts.
        var addresses = DlnaRenderers.LocalAddresses().ToList();
        foreach (var a in addresses)
        {
            // A failed join on one address is only logged, so the remaining addresses still work.
            try { udp.JoinMulticastGroup(Group.Address, a); }
            catch (SocketException ex) { log.LogDebug(ex, "SSDP: cannot join on {Address}", a); }
        }
        log.LogInformation("DLNA server announced on {Addresses}", string.Join(", ", addresses));
        // MinValue makes the first pass send alive at once.
        var nextAlive = DateTime.MinValue;
        var nextCheck = DateTime.UtcNow.AddSeconds(30);
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (DateTime.UtcNow >= nextCheck)
                {
                    // A switch-off yields null and a new id differs, so either one leaves the
                    // loop; the finally block still sends byebye with the old id.
                    if (await EnabledDeviceIdAsync(ct) != id) return;
                    nextCheck = DateTime.UtcNow.AddSeconds(30);
                }
                if (DateTime.UtcNow >= nextAlive)
                {
                    await NotifyAsync(udp, addresses, id, alive: true, ct);
                    nextAlive = DateTime.UtcNow + AliveEvery;
                }
                // Each receive waits at most 5 seconds, so the timers above are checked even
                // without traffic. That timeout cancels only the linked source and loops, while a
                // real stop propagates.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(TimeSpan.FromSeconds(5));
                UdpReceiveResult got;
                try { got = await udp.ReceiveAsync(wait.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
                await AnswerAsync(udp, got, id, ct);
            }
        }
        finally
        {
            // CancellationToken.None lets byebye go out even when the stop token ended the loop;
            // only socket errors are swallowed here.
            try { await NotifyAsync(udp, addresses, id, alive: false, CancellationToken.None); }
            catch (SocketException ex) { log.LogDebug(ex, "SSDP byebye failed"); }
            log.LogInformation("DLNA server announcement stopped");
        }
    }

    /// <summary>The notification types of the server: root device, its uuid, the device type and its two services.</summary>
    internal static string[] Types(string id) =>
    [
        "upnp:rootdevice", "uuid:" + id, "urn:schemas-upnp-org:device:MediaServer:1",
        "urn:schemas-upnp-org:service:ContentDirectory:1", "urn:schemas-upnp-org:service:ConnectionManager:1",
    ];

    /// <summary>
    /// The uuid type is its own USN; every other type is prefixed, so id abc with upnp:rootdevice
    /// gives uuid:abc::upnp:rootdevice.
    /// </summary>
    internal static string Usn(string id, string type) => type == "uuid:" + id ? type : $"uuid:{id}::{type}";

    /// <summary>
    /// Built per local address, so each interface advertises a URL on its own address.
    /// </summary>
    private string Location(IPAddress address) => $"http://{address}:{config.Port}/dlna/description.xml";

    /// <summary>
    /// Only the version text before '+' is kept, so 1.2.3+abc gives 1.2.3.
    /// </summary>
    private static string Server => $"{Environment.OSVersion.Platform}/{Environment.OSVersion.Version} UPnP/1.0 DLNADOC/1.50 Marquee/{AppVersion.Current.Split('+')[0]}";

    private async Task NotifyAsync(UdpClient udp, List<IPAddress> addresses, string id, bool alive, CancellationToken ct)
    {
        foreach (var a in addresses)
        {
            // Selects the outgoing multicast interface per address, matching the LOCATION sent
            // from it.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, a.GetAddressBytes());
            foreach (var type in Types(id))
            {
                var text = alive
                    ? $"NOTIFY * HTTP/1.1\r\nHOST: {Group}\r\nCACHE-CONTROL: max-age=1800\r\nLOCATION: {Location(a)}\r\n" +
                      $"NT: {type}\r\nNTS: ssdp:alive\r\nSERVER: {Server}\r\nUSN: {Usn(id, type)}\r\n\r\n"
                    : $"NOTIFY * HTTP/1.1\r\nHOST: {Group}\r\nNT: {type}\r\nNTS: ssdp:byebye\r\nUSN: {Usn(id, type)}\r\n\r\n";
                await udp.SendAsync(Encoding.ASCII.GetBytes(text), Group, ct);
            }
        }
    }

    /// <summary>Answers an M-SEARCH for ssdp:all or one of <see cref="Types"/>, straight to the asker.</summary>
    private async Task AnswerAsync(UdpClient udp, UdpReceiveResult got, string id, CancellationToken ct)
    {
        var lines = Encoding.ASCII.GetString(got.Buffer).Split("\r\n");
        // Anything other than an M-SEARCH, including other devices' NOTIFY messages, is ignored.
        if (!lines[0].StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)) return;
        // The first ST header wins, and its value is trimmed after the colon.
        var st = lines.Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase)).Select(l => l[3..].Trim()).FirstOrDefault();
        if (st is null) return;
        // ssdp:all is answered with all five types; any other ST must equal one type, ignoring
        // case.
        var matches = st == "ssdp:all" ? Types(id) : Types(id).Where(t => t.Equals(st, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length == 0) return;
        // The LOCATION uses the local address that DlnaRenderers.Facing returns for the asker's
        // address.
        var location = Location(DlnaRenderers.Facing(got.RemoteEndPoint.Address));
        foreach (var type in matches)
        {
            var text = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nDATE: {DateTime.UtcNow:R}\r\nEXT:\r\n" +
                       $"LOCATION: {location}\r\nSERVER: {Server}\r\nST: {type}\r\nUSN: {Usn(id, type)}\r\n\r\n";
            // One datagram per matching type goes straight to the asker's endpoint.
            await udp.SendAsync(Encoding.ASCII.GetBytes(text), got.RemoteEndPoint, ct);
        }
    }
}
