using System.Security.Claims;

namespace Marquee.Server.Federation;

/// A session established through a link carries the linked server's id in this claim.
public static class LinkClaims
{
    /// <summary>
    /// The value is a Guid string. LinkedServerId treats a missing or unparseable value as no link.
    /// </summary>
    public const string Claim = "marquee:linked-server";

    /// Null when the principal carries no valid linked-server claim.
    public static Guid? LinkedServerId(this ClaimsPrincipal principal) =>
        Guid.TryParse(principal.FindFirstValue(Claim), out var id) ? id : null;
}
