using Microsoft.Extensions.Configuration;

namespace Marquee.Server.Infrastructure;

/// <summary>
/// One network address this machine has, as plain data.
/// </summary>
public sealed record LocalAddress(string Adapter, string Address, bool IsIpv6);

/// <summary>One address that was asked for and could not be used -- what the operator is told
/// back, printed exactly as the server hears it.</summary>
public sealed record ListenWarning(string Code, string? Address)
{
    /// <summary>
    /// Any code not listed gets the all-interfaces fallback message, which never prints Address.
    /// </summary>
    public override string ToString() => Code switch
    {
        "not_ip" => $"Listen address '{Address}' is not an IP address; skipped.",
        "ipv6_off" => $"Listen address {Address} is IPv6, which is turned off; skipped.",
        "not_local" => $"Listen address {Address} is not on this machine (anymore); skipped.",
        "cannot_bind" => $"Could not listen on {Address}; skipped.",
        _ => "None of the chosen listen addresses can be used; listening on all interfaces instead.",
    };
}
