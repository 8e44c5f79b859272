using System.ComponentModel.DataAnnotations;
using Marquee.Server.Data;
using Marquee.Server.Media;

namespace Marquee.Server.Collections;

/// <summary>
/// Name must be present and at most 200 characters; Rules and ItemIds may be null.
/// </summary>
public sealed record CollectionRequest(
    Guid LibraryId,
    [Required, StringLength(200)] string Name,
    [StringLength(2000)] string? Overview,
    CollectionKind Kind,
    SmartRules? Rules,
    [StringLength(40)] string? Sort,
    bool OnHome,
    List<Guid>? ItemIds);

/// <summary>
/// Nothing here is Required, and StringLength passes null, so the length limits apply only to
/// values actually sent.
/// </summary>
public sealed record CollectionUpdate(
    [StringLength(200)] string? Name,
    [StringLength(2000)] string? Overview,
    SmartRules? Rules,
    [StringLength(40)] string? Sort,
    bool? OnHome);

public sealed record CollectionItemsRequest(List<Guid> ItemIds);

public sealed record PreviewRequest(Guid LibraryId, SmartRules Rules, string? Sort);

public sealed record CollectionCard(
    Guid Id, string Name, CollectionKind Kind, int Count,
    string? Poster, string? Backdrop, List<string> Covers);
