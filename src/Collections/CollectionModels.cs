/*
 * Bundles a collection's id, name, kind, item count and image references into one record.
 */
using System.ComponentModel.DataAnnotations;
using Marquee.Server.Data;
using Marquee.Server.Media;

namespace Marquee.Server.Collections;

/// <summary>
/// Record equality compares Covers by list reference, not by its contents.
/// </summary>
public sealed record CollectionCard(
    Guid Id, string Name, CollectionKind Kind, int Count,
    string? Poster, string? Backdrop, List<string> Covers);
