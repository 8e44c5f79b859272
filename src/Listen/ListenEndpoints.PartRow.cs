using System.Security.Claims;
using System.Text.Json;
using Marquee.Server.Data;
using Marquee.Server.Media;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Listen;

/// <summary>Listen-side HTTP surface — books (Audiobookshelf-shape) +
/// podcasts (RSS subscriptions). Both reuse the library entity:
/// books are files, podcasts are RSS feeds; both feed playback_progress.</summary>
public static partial class ListenEndpoints
{
    // ── Books ────────────────────────────────────────────────────
    internal sealed record PartRow(PartDto Dto, string? ChaptersJson);
}
