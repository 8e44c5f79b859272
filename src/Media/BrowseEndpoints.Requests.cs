/*
 * Nested records carrying request data: a watched flag, a home layout of sections plus hidden
 * library ids, and a PIN string.
 */
using System.Security.Claims;
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Marquee.Server.Media;

public static partial class BrowseEndpoints
{
    public sealed partial record WatchedRequest(bool Watched);

    /// <summary>
    /// Record equality compares these lists by reference, not by their contents.
    /// </summary>
    public sealed record HomeLayoutRequest(List<HomeSection> Sections, List<Guid> HiddenLibraries);

    public sealed record UnlockRequest(string Pin);
}
