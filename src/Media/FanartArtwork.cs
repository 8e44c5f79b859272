using System.Net;
using System.Text.Json.Serialization;
using Marquee.Server.Data;
using Marquee.Server.Settings;

namespace Marquee.Server.Media;

/// <summary>
/// Read-only client for fanart.tv v3 on the shared "metadata" HttpClient. Movies are looked up by TMDB id,
/// shows by TVDB id.
/// </summary>
public sealed class FanartClient(HttpClient http, string key)
{
    private const string Api = "https://webservice.fanart.tv/v3/";

    /// <summary>
    /// The artwork of one title, or null when fanart.tv has none. A refused key throws
    /// <see cref="MetadataKeyException"/>; other failures throw HttpRequestException.
    /// </summary>
    public async Task<Images?> GetAsync(bool tv, int id, CancellationToken ct)
    {
        using var res = await http.GetAsync($"{Api}{(tv ? "tv" : "movies")}/{id}?api_key={Uri.EscapeDataString(key)}", ct);
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new MetadataKeyException("fanart");
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<Images>(ct);
    }

    /// <summary>Downloads one image; the asset URLs need no key.</summary>
    public async Task<byte[]> DownloadAsync(string url, CancellationToken ct) => await http.GetByteArrayAsync(url, ct);

    public sealed record Image(
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("lang")] string? Lang,
        [property: JsonPropertyName("likes")] string? Likes);

    /// <summary>The lists this server uses; movie and show answers name them differently.</summary>
    public sealed record Images(
        [property: JsonPropertyName("hdmovielogo")] List<Image>? HdMovieLogo,
        [property: JsonPropertyName("movielogo")] List<Image>? MovieLogo,
        [property: JsonPropertyName("moviebackground")] List<Image>? MovieBackground,
        [property: JsonPropertyName("hdtvlogo")] List<Image>? HdTvLogo,
        [property: JsonPropertyName("clearlogo")] List<Image>? ClearLogo,
        [property: JsonPropertyName("showbackground")] List<Image>? ShowBackground)
    {
        public IEnumerable<Image> Logos =>
            (HdMovieLogo ?? []).Concat(HdTvLogo ?? []).Concat(MovieLogo ?? []).Concat(ClearLogo ?? []);

        public IEnumerable<Image> Backgrounds => (MovieBackground ?? []).Concat(ShowBackground ?? []);
    }
}

/// <summary>
/// Title logos, and backdrops when <see cref="MetadataSettings.FanartArtwork"/> is on, from fanart.tv. The
/// chosen images are stored beside the local artwork (mq- names) so they are served like any other.
/// </summary>
public sealed class FanartArtwork(IHttpClientFactory httpFactory, LocalArtwork artwork)
{
    public FanartClient Client(string key) => new(httpFactory.CreateClient("metadata"), key.Trim());

    /// <summary>
    /// Looks the title up and stores its logo (and backdrop), then stamps the check time. Shows without a
    /// TVDB id are stamped without a lookup, since fanart.tv knows shows only by that id.
    /// </summary>
    public async Task ApplyAsync(FanartClient client, MediaItem item, MetadataSettings options, CancellationToken ct)
    {
        var tv = item.Type == ItemType.Show;
        var id = tv ? item.TvdbId : item.TmdbId;
        if (id is int found && await client.GetAsync(tv, found, ct) is { } images)
        {
            var language = (options.Language ?? "en")[..Math.Min(2, (options.Language ?? "en").Length)].ToLowerInvariant();
            if (Pick(images.Logos, language, true) is { } logo)
                item.Logo = await SaveAsync(client, logo, Derived(item.Id, 0x10), ct);
            if (options.FanartArtwork && Pick(images.Backgrounds, language, false) is { } backdrop)
                item.Backdrop = await SaveAsync(client, backdrop, Derived(item.Id, 0x20), ct);
        }
        item.FanartCheckedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The most liked image in the wanted language, then English, then (for backdrops, which mostly carry no
    /// text) one without a language.
    /// </summary>
    internal static FanartClient.Image? Pick(IEnumerable<FanartClient.Image> images, string language, bool needsText)
    {
        var list = images.OrderByDescending(i => int.TryParse(i.Likes, out var n) ? n : 0).ToList();
        return list.FirstOrDefault(i => i.Lang == language)
               ?? list.FirstOrDefault(i => i.Lang == "en")
               ?? (needsText ? list.FirstOrDefault() : list.FirstOrDefault(i => i.Lang is null or "" or "00") ?? list.FirstOrDefault());
    }

    /// <summary>Saves the image under a stable local name and returns the "/mq-…" path items carry.</summary>
    private async Task<string> SaveAsync(FanartClient client, FanartClient.Image image, Guid id, CancellationToken ct)
    {
        var ext = Path.GetExtension(new Uri(image.Url).AbsolutePath).ToLowerInvariant() is ".png" ? ".png" : ".jpg";
        var name = $"mq-{id:N}{ext}";
        Directory.CreateDirectory(artwork.Folder);
        var bytes = await client.DownloadAsync(image.Url, ct);
        var target = Path.Combine(artwork.Folder, name);
        await File.WriteAllBytesAsync(target + ".tmp", bytes, ct);
        File.Move(target + ".tmp", target, true);
        return "/" + name;
    }

    /// <summary>A different, stable id per image kind, so a logo never overwrites the item's own thumbnail.</summary>
    private static Guid Derived(Guid itemId, byte kind)
    {
        var bytes = itemId.ToByteArray();
        bytes[0] ^= kind;
        return new Guid(bytes);
    }
}
