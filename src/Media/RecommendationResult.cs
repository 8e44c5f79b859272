/*
 * Bundles a recommendation type, an optional parameter and its resulting media items.
 */
using Marquee.Server.Data;

namespace Marquee.Server.Media;

public sealed record RecommendationResult(RecommendationType Type, string? Param, List<MediaItem> Items);
