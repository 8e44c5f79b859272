using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Marquee.Server.Data;

namespace Marquee.Server.Media;

/// <summary>
/// Turns a location into a place name through Nominatim — an outbound GET made server-side,
/// so the phone never needs its own connection to an address service. Nearby photos are
/// scanned first: fifty pictures taken where one was usually are one lookup, not fifty.
/// </summary>
public sealed class PlaceLookup(IHttpClientFactory httpFactory, ILogger<PlaceLookup> log)
{
    // Nominatim's terms: no more than one request a second. One gate for the whole process.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Start of the last request; read and written only while Gate is held.
    /// </summary>
    private static DateTime _last = DateTime.MinValue;

    /// <summary>
    /// Nearest city/town/village, falling back to a county or state, plus the country — or
    /// null when there is nothing to say or nothing could be reached.
    /// </summary>
    public async Task<string?> LookupAsync(MarqueeDb db, double lat, double lon,
        string language, CancellationToken ct)
    {
        // Photos shot near the same spot that already have a name.
        var nearby = await db.Items.AsNoTracking()
            .Where(i => i.Place != null
                && i.Latitude >= lat - 0.01 && i.Latitude <= lat + 0.01
                && i.Longitude >= lon - 0.01 && i.Longitude <= lon + 0.01)
            .Select(i => i.Place)
            .FirstOrDefaultAsync(ct);
        // A match within 0.01° each way skips the gate and the network entirely.
        if (nearby is not null) return nearby;

        // Awaited outside the try, so a cancelled wait never releases a slot it did not take.
        await Gate.WaitAsync(ct);
        try
        {
            // Measured from the start of the previous request; on the first call MinValue gives a
            // negative wait and no delay.
            var wait = _last.AddSeconds(1.1) - DateTime.UtcNow;   // a little past the limit
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            // Stamped before the request, so failed lookups count toward the limit too.
            _last = DateTime.UtcNow;

            // Invariant culture keeps the decimal point a dot; six places is finer than a metre.
            var url = string.Create(CultureInfo.InvariantCulture,
                $"https://nominatim.openstreetmap.org/reverse?format=jsonv2&zoom=10&lat={lat:0.######}&lon={lon:0.######}&accept-language={language}");
            using var response = await httpFactory.CreateClient("metadata").GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                log.LogDebug("Place lookup: HTTP {Status}", (int)response.StatusCode);
                return null;
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return FormatPlace(doc.RootElement);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            log.LogDebug(ex, "Place lookup failed");
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// The address turned into the line shown under a photo: the settlement, or failing that the
    /// county or state, then a comma and the country.
    /// </summary>
    internal static string? FormatPlace(JsonElement root)
    {
        if (!root.TryGetProperty("address", out var address) || address.ValueKind != JsonValueKind.Object)
            return null;

        string? Pick(params string[] names) => names
            .Select(n => address.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        var settlement = Pick("city", "town", "village", "municipality", "hamlet", "county", "state");
        var country = Pick("country");

        // Missing parts drop out with their comma: a country alone gives "Slovenia", and both give
        // "Bled, Slovenia".
        var place = string.Join(", ", new[] { settlement, country }.Where(x => x != null));
        return place.Length == 0 ? null : place.Length <= 300 ? place : place[..300];
    }
}
