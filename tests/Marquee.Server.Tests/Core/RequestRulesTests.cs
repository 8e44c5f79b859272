/*
 * Tests RequestService against a small database. The World fixture saves the request settings,
 * seeds two users with matching profiles, and builds the service over them. Each test then adds
 * requests and media items straight into the context. It calls CreateAsync, ApproveAsync and
 * CheckAvailableAsync, and checks both the returned requests and the stored rows and
 * notifications. Errors are checked by the Code carried on RequestError.
 */
using Marquee.Server.Data;
using Marquee.Server.Groups;
using Marquee.Server.Mail;
using Marquee.Server.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using static Marquee.Server.Requests.RequestService;

namespace Marquee.Server.Tests.Core;

public sealed class RequestRulesTests
{
    /// <summary>
    /// World owns the TestDb and disposes it. StartAsync must run before Alice, Bob or Service are
    /// read, since they stay null! until then.
    /// </summary>
    private sealed class World : IDisposable
    {
        public TestDb T { get; } = new();
        public Profile Alice { get; private set; } = null!;
        public Profile Bob { get; private set; } = null!;
        public RequestService Service { get; private set; } = null!;

        public async Task<World> StartAsync(RequestSettings options)
        {
            var settings = T.Settings();
            await settings.SaveAsync(options);
            // Each profile reuses its user's Id, so one Guid identifies the person both as user
            // and as profile.
            var users = new[] { new User { Username = "alice", NormalizedUsername = "ALICE" }, new User { Username = "bob", NormalizedUsername = "BOB" } };
            Alice = new Profile { Id = users[0].Id, UserId = users[0].Id, Name = "alice" };
            Bob = new Profile { Id = users[1].Id, UserId = users[1].Id, Name = "bob" };
            T.Db.AddRange(users[0], users[1], Alice, Bob);
            await T.Db.SaveChangesAsync();
            Service = new RequestService(T.Db, settings, null!, null!,
                new MailService(settings, NullLogger<MailService>.Instance), NullLogger<RequestService>.Instance);
            return this;
        }

        /// <summary>
        /// A caller identity with full access, and not an admin unless asked.
        /// </summary>
        public Who Who(Profile p, bool admin = false) => new(p.UserId, p.Id, admin, Access.Everything);

        /// <summary>
        /// Adds the request to the context without saving; callers run SaveChangesAsync before the
        /// service reads it.
        /// </summary>
        public MediaRequest Asked(Profile p, string type, int tmdb, RequestStatus status = RequestStatus.Pending)
        {
            var r = new MediaRequest { UserId = p.UserId, ProfileId = p.Id, MediaType = type, TmdbId = tmdb, Title = $"#{tmdb}", Status = status };
            T.Db.Requests.Add(r);
            return r;
        }

        public void Dispose() => T.Dispose();
    }

    [Fact]
    public async Task Asking_joins_an_open_request_refuses_titles_on_the_server_and_holds_the_quota()
    {
        // A cap of one open request per user.
        using var w = await new World().StartAsync(new RequestSettings { MaxOpenPerUser = 1 });
        var movie = w.Asked(w.Alice, "movie", 11);
        var series = w.Asked(w.Alice, "tv", 22, RequestStatus.Approved);
        // Bob's only request is declined, so it should not count toward his open requests.
        w.Asked(w.Bob, "movie", 55, RequestStatus.Declined);
        // A movie with TMDB number 33 already on the server, so asking for it must be refused.
        w.T.Db.Items.Add(new MediaItem { Type = ItemType.Movie, TmdbId = 33, Title = "Here" });
        await w.T.Db.SaveChangesAsync();

        // Bob wants the same movie: he joins Alice's request, once.
        Assert.Equal(movie.Id, (await w.Service.CreateAsync(w.Who(w.Bob), "movie", 11, default)).Id);
        // Asking again returns the same request and must not add Bob a second time; the next line
        // expects exactly one entry.
        Assert.Equal(movie.Id, (await w.Service.CreateAsync(w.Who(w.Bob), "movie", 11, default)).Id);
        Assert.Equal([w.Bob.Id], (await w.T.Db.Requests.AsNoTracking().SingleAsync(r => r.Id == movie.Id)).AlsoWantedBy);
        // "series" is stored the way TMDB names it.
        Assert.Equal(series.Id, (await w.Service.CreateAsync(w.Who(w.Bob), "series", 22, default)).Id);

        // Runs CreateAsync, expects a RequestError and returns its Code.
        async Task<string> Refused(Who who, string type, int tmdb) =>
            (await Assert.ThrowsAsync<RequestError>(() => w.Service.CreateAsync(who, type, tmdb, default))).Code;
        Assert.Equal("bad_media_type", await Refused(w.Who(w.Bob), "book", 1));
        Assert.Equal("already_available", await Refused(w.Who(w.Bob), "movie", 33));
        // Alice has two open requests against a cap of one; Bob's only request was declined, so he
        // is past the quota check and on to TMDB, which this server lacks.
        Assert.Equal("quota_reached", await Refused(w.Who(w.Alice), "movie", 44));
        // Any exception type is accepted, because this failure comes after the request rules.
        await Assert.ThrowsAnyAsync<Exception>(() => w.Service.CreateAsync(w.Who(w.Bob), "movie", 44, default));
        // Still three rows: the joins, the refusals and the failed call all added nothing.
        Assert.Equal(3, await w.T.Db.Requests.CountAsync());
    }

    [Fact]
    public async Task Approval_without_a_download_manager_stays_approved_and_arrival_tells_every_wanter()
    {
        // Stored settings may hold no Radarr connection at all.
        using var w = await new World().StartAsync(new RequestSettings { Radarr = null, Sonarr = null });
        var r = w.Asked(w.Alice, "movie", 11);
        // Bob also wants this title, so the arrival below must notify both profiles.
        r.AlsoWantedBy = [w.Bob.Id];
        await w.T.Db.SaveChangesAsync();

        // The note is trimmed. SentTo stays null since no Radarr or Sonarr connection exists.
        var approved = await w.Service.ApproveAsync(r.Id, "admin", "  soon  ", default);
        Assert.Equal((RequestStatus.Approved, "soon", null), (approved.Status, approved.AdminNote, approved.SentTo));
        // Approving an already approved request with an empty note must not throw. Together the
        // two calls leave exactly two request_approved notifications.
        await w.Service.ApproveAsync(r.Id, "admin", "", default);
        Assert.Equal(2, await w.T.Db.Notifications.CountAsync(n => n.Kind == "request_approved"));

        // Nothing on the server yet: nothing changes.
        await w.Service.CheckAvailableAsync(default);
        Assert.Equal(RequestStatus.Approved, (await w.T.Db.Requests.AsNoTracking().SingleAsync()).Status);

        // A series with the same TMDB number is not the movie.
        w.T.Db.Items.Add(new MediaItem { Type = ItemType.Show, TmdbId = 11, Title = "Other" });
        var item = new MediaItem { Type = ItemType.Movie, TmdbId = 11, Title = "Arrived" };
        w.T.Db.Items.Add(item);
        await w.T.Db.SaveChangesAsync();
        await w.Service.CheckAvailableAsync(default);

        var done = await w.T.Db.Requests.AsNoTracking().SingleAsync();
        // The match needs both the TMDB number and the movie type, so ItemId points at the arrived
        // movie, not the show.
        Assert.Equal((RequestStatus.Available, item.Id), (done.Status, done.ItemId));
        Assert.NotNull(done.AvailableAtUtc);
        // Every wanter, the requester and Bob, gets a request_available notification; both sides
        // are sorted so their order does not matter.
        Assert.Equal(new[] { w.Alice.Id, w.Bob.Id }.Order(), (await w.T.Db.Notifications.Where(n => n.Kind == "request_available")
            .Select(n => n.ProfileId).ToListAsync()).Order());
    }
}
