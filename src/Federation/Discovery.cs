using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Infrastructure;
using Marquee.Server.Settings;

namespace Marquee.Server.Federation;

/// <summary>
/// Someone on the LAN may be a fellow Marquee server: when that happens, the
/// admin can find it and link to it.
///
/// Discovery is a question and its answers rather than a heartbeat: a UDP
/// question ("who is NoFlixServer?") sent when someone asks, a JSON answer from
/// every other server that hears it.
///
/// Only local-network questions are answered: a server on the internet is
/// nobody's neighbour, and letting one enumerate its neighbours would be a
/// terrible present.
/// </summary>
public sealed record FoundServer(Guid Id, string Name, string Address, string Version);

/// <summary>
/// Listens on the fixed Port for the question and answers only senders on the local network, with
/// this server's id, name, address and version.
/// </summary>
public sealed class LinkDiscovery(
    IServiceScopeFactory scopes,
    ServerConfig config,
    ILogger<LinkDiscovery> logger) : BackgroundService
{
    public const int Port = 7360;

    /// <summary>The question. Short on purpose: UDP is small, and a question every
    /// server recognises should not be hard to spell.</summary>
    public const string Question = "who is NoFlixServer?";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient udp;
        try
        {
            // Bound to every interface on the fixed Port, so a broadcast on any attached network
            // reaches it.
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port)) { EnableBroadcast = true };
        }
        catch (SocketException ex)
        {
            // The port is taken: another Marquee server on the same machine, or
            // something else entirely. Discovery is a nicety, not a requirement.
            logger.LogInformation("Linked-server discovery not available on UDP {Port}: {Message}", Port, ex.Message);
            return;
        }

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    // Cancellation or disposal ends the loop; any other socket error only drops
                    // that one packet.
                    packet = await udp.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }

                // The cheap byte check comes first, so junk never costs a service scope.
                if (!IsQuestion(packet.Buffer)) continue;
                // Only a question from the local network gets an answer.
                if (!NetworkAddress.IsLocal(packet.RemoteEndPoint.Address)) continue;

                try
                {
                    // A new scope per answer, because this service lives as long as the host while
                    // the settings and federation services are scoped.
                    using var scope = scopes.CreateScope();
                    var federation = scope.ServiceProvider.GetRequiredService<FederationService>();
                    var settings = scope.ServiceProvider.GetRequiredService<SettingsService>();
                    var general = await settings.GetAsync<GeneralSettings>(stoppingToken);
                    // How the questioner reaches us: our configured public address
                    // if there is one, otherwise the address of the interface that
                    // faces the questioner.
                    var address = FederationService.NormalizeUrl(general.PublicUrl)
                        ?? LocalUrl(LocalAddressFor(packet.RemoteEndPoint.Address), config.Port);
                    var answer = Answer(
                        await federation.ServerIdAsync(stoppingToken),
                        await federation.OwnNameAsync(stoppingToken),
                        address,
                        AppVersion.Current);
                    // Sent back to the sender's own endpoint, which for ScanAsync is its ephemeral
                    // port.
                    await udp.SendAsync(answer, packet.RemoteEndPoint, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogDebug(ex, "Linked-server discovery answer failed");
                }
            }
        }
    }

    /// <summary>
    /// The size cap comes before decoding. Trimming and case are ignored, so "WHO IS
    /// NOFLIXSERVER?\n" counts.
    /// </summary>
    public static bool IsQuestion(byte[] buffer) =>
        buffer.Length < 256 &&
        Encoding.UTF8.GetString(buffer).Trim().Equals(Question, StringComparison.OrdinalIgnoreCase);

    public static byte[] Answer(Guid id, string name, string address, string version) =>
        JsonSerializer.SerializeToUtf8Bytes(new FoundServer(id, name, address, version), SettingsService.Json);

    /// <summary>
    /// Returns null for bad JSON, an empty id, or an address NormalizeUrl rejects. A kept answer
    /// carries the normalized address.
    /// </summary>
    public static FoundServer? ParseAnswer(byte[] buffer)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<FoundServer>(buffer, SettingsService.Json);
            if (parsed == null || parsed.Id == Guid.Empty) return null;
            var address = FederationService.NormalizeUrl(parsed.Address);
            return address == null ? null : parsed with { Address = address };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string LocalUrl(IPAddress local, int port) =>
        $"http://{(local.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{local}]" : local.ToString())}:{port}";

    /// <summary>The address of the interface facing <paramref name="remote"/>.</summary>
    private static IPAddress LocalAddressFor(IPAddress remote)
    {
        // A connected UDP socket picks the route but sends nothing.
        using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // The port number does not matter, since nothing is sent. Loopback is used if no IP
        // endpoint comes back.
        socket.Connect(remote, 9);
        return (socket.LocalEndPoint as IPEndPoint)?.Address ?? IPAddress.Loopback;
    }

    /// <summary>
    /// Ask the whole LAN, wait, collect the answers. A server that is down
    /// simply does not answer.
    /// </summary>
    public static async Task<List<FoundServer>> ScanAsync(Guid ownId, TimeSpan wait, CancellationToken ct)
    {
        var found = new Dictionary<Guid, FoundServer>();
        // Port 0 takes an ephemeral port, so this never clashes with a listener on Port on the
        // same machine.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var question = Encoding.UTF8.GetBytes(Question);
        foreach (var target in BroadcastAddresses())
        {
            // Each target is tried on its own, so one refusal does not stop the rest.
            try { await udp.SendAsync(question, new IPEndPoint(target, Port), ct); }
            catch (SocketException) { /* a network that bars this target */ }
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The wait bounds the collection. An outer cancel also ends it early, and whatever was
        // found so far is returned instead of an exception.
        cts.CancelAfter(wait);
        while (!cts.IsCancellationRequested)
        {
            try
            {
                var answer = await udp.ReceiveAsync(cts.Token);
                var parsed = ParseAnswer(answer.Buffer);
                // Loopback is a target, so this server's own listener answers too, and that answer
                // is skipped here.
                if (parsed == null || parsed.Id == ownId) continue;
                // Keyed by id, so a server heard through several targets is listed once, and its
                // last answer wins.
                found[parsed.Id] = parsed;
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { }
        }

        return found.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Everywhere a broadcast might reach: the limited broadcast address, this
    /// machine itself, and the subnet broadcast of every network this machine
    /// is on.
    /// </summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // The set keeps a target reached through several interfaces from being asked twice.
        var targets = new HashSet<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) continue;
                var bytes = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                if (mask.Length != 4 || mask.All(b => b == 0)) continue;
                var broadcast = new byte[4];
                for (var i = 0; i < 4; i++) broadcast[i] = (byte)(bytes[i] | ~mask[i]);
                targets.Add(new IPAddress(broadcast));
            }
        }
        return targets;
    }
}
