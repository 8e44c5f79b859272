/*
 * Declares immutable positional records nested in ListenEndpoints: two summary shapes, for
 * podcasts and for episodes, and five request shapes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace Marquee.Server.Listen;

public static partial class ListenEndpoints
{
    public sealed record PodcastDto(Guid Id, string Title, string? Author,
        string? Poster, int Episodes, int Unplayed, DateTime? LatestAtUtc);
    public sealed record EpisodeDto(Guid Id, Guid PodcastId, string Podcast,
        string Title, string? Description, DateTime? PublishedUtc,
        double Duration, string? Poster, double Position, bool Finished,
        bool Downloaded, bool Downloading);
    /// <summary>
    /// Listened, Device and Finished are nullable, so their absence can be told apart from a real
    /// value; Position is a plain double and has no such null state.
    /// </summary>
    public sealed record ProgressRequest(double Position, double? Listened,
        string? Device, bool? Finished);
    public sealed record FinishedRequest(bool Finished);
    public sealed record SubscribeRequest(string Url);
    public sealed record OpmlRequest(string Opml);
    public sealed record PodcastSettingsRequest(
        bool AutoDownload, int KeepEpisodes);
}
