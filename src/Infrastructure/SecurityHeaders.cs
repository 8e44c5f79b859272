namespace Marquee.Server.Infrastructure;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Headers every response carries: no content sniffing, no framing, a same-origin referrer, a locked-down content
/// security policy and a permissions policy that turns off device features.
/// </summary>
public sealed class SecurityHeaders
{
    private readonly RequestDelegate next;

    /// <summary>The base policy: no framing, no plugins, no foreign base or form targets.</summary>
    public const string ContentSecurityPolicy = (
        "frame-ancestors 'none'; object-src 'none'; base-uri 'self'; form-action 'self'");

    public SecurityHeaders(RequestDelegate next)
    {
        this.next = next;
    }

    public Task InvokeAsync(HttpContext context)
    {
        // Set before calling next, while the response has not started; headers cannot be added
        // once the body begins.
        IHeaderDictionary resp = context.Response.Headers;
        resp.XContentTypeOptions = "nosniff";
        resp.XFrameOptions = "DENY"; // belt and braces for the CSP's frame-ancestors
        resp["Referrer-Policy"] = "same-origin";
        resp.ContentSecurityPolicy = ContentSecurityPolicy;
        // Each empty allowlist turns the feature off for this page and any frames inside it.
        resp["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), usb=()";
        return this.next(context);
    }
}
