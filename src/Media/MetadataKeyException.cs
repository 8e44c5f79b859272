/*
 * Exception whose message says the given service refused the API key, keeping that service in
 * Service.
 */
namespace Marquee.Server.Media;

public sealed class MetadataKeyException(string service) : Exception($"{service} refused the API key")
{
    public string Service { get; } = service;
}
