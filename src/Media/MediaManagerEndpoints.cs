namespace Marquee.Server.Media;

/// <summary>
/// The admin group's media-manager routes. Program.cs maps this group, but no handler in the project belongs to
/// it (every written admin media handler is mapped by MapMediaAdminEndpoints and its neighbours), so it maps
/// nothing.
/// </summary>
public static class MediaManagerEndpoints
{
    public static void MapMediaManagerEndpoints(this RouteGroupBuilder admin)
    {
    }
}
