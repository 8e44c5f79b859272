/*
 * Immutable value-equal record of a renderer's identity, optional maker and model, service URIs
 * with their types, and local IP address.
 */
using System.Net;

namespace Marquee.Server.Cast;

public sealed record DlnaRenderer(
    string Id,
    string Name,
    string? Manufacturer,
    string? Model,
    Uri Location,
    Uri AvTransport,
    string AvTransportType,
    Uri? ConnectionManager,
    string? ConnectionManagerType,
    IPAddress LocalAddress);
