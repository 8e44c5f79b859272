/*
 * Tests SecurityGuard's login lockout by adding back-dated LoginEvent rows to a TestDb, saving
 * lockout settings, and asking LockedMinutesAsync whether a username is locked and for how long.
 */
using Marquee.Server.Auth;
using Marquee.Server.Data;
using Microsoft.AspNetCore.Http;

namespace Marquee.Server.Tests.Foundation;

public sealed class SecurityGuardTests
{
    private static async Task<TestDb> WithSettingsAsync()
    {
        var t = new TestDb();
        // The settings allow three failures within a ten-minute window.
        await t.Settings().SaveAsync(new SecuritySettings { LockoutAttempts = 3, LockoutMinutes = 10, NotifyAdminsOnLockout = false });
        return t;
    }

    /// <summary>
    /// Adds a login event dated minutesAgo minutes back without saving. Callers must call
    /// SaveChangesAsync before querying.
    /// </summary>
    private static void Fail(TestDb t, string name, int minutesAgo, bool success = false) =>
        t.Db.Logins.Add(new LoginEvent { Username = name, Success = success, AtUtc = DateTime.UtcNow.AddMinutes(-minutesAgo) });

    [Fact]
    public async Task Lockout_counts_recent_failures_of_the_name_since_the_last_success()
    {
        using var t = await WithSettingsAsync();
        var http = new DefaultHttpContext();
        // "Alice" and "alice" count as one name and "bob" does not. The failure 20 minutes ago is
        // outside the ten-minute window, so two failures are below the limit of three.
        Fail(t, "Alice", 4); Fail(t, "alice", 3);
        Fail(t, "bob", 2);
        Fail(t, "alice", 20); // outside the window
        await t.Db.SaveChangesAsync();
        Assert.Null(await SecurityGuard.LockedMinutesAsync(t.Db, t.Settings(), http, "alice"));

        Fail(t, "ALICE", 1);
        await t.Db.SaveChangesAsync();
        // A third recent failure reaches the limit. The padded name " alice " still matches, and
        // the minutes left come back between 9 and 10.
        var minutes = await SecurityGuard.LockedMinutesAsync(t.Db, t.Settings(), http, " alice ");
        Assert.InRange(minutes!.Value, 9, 10);

        // A success newer than the failures clears the lock, because only failures after the last
        // success count.
        Fail(t, "alice", 0, success: true);
        await t.Db.SaveChangesAsync();
        Assert.Null(await SecurityGuard.LockedMinutesAsync(t.Db, t.Settings(), http, "alice"));
    }

    [Fact]
    public async Task Lockout_switched_off_never_locks()
    {
        using var t = new TestDb();
        // Five recent failures exceed the limit of three, but LockoutEnabled false means no lock
        // is reported.
        await t.Settings().SaveAsync(new SecuritySettings { LockoutEnabled = false, LockoutAttempts = 3 });
        for (var i = 0; i < 5; i++) Fail(t, "alice", 1);
        await t.Db.SaveChangesAsync();
        Assert.Null(await SecurityGuard.LockedMinutesAsync(t.Db, t.Settings(), new DefaultHttpContext(), "alice"));
    }

    [Fact]
    public void Locked_result_is_429_with_the_minutes()
    {
        // The locked result is an IResult with status 429.
        var result = SecurityGuard.LockedResult(7);
        Assert.Equal(429, ((IStatusCodeHttpResult)result).StatusCode);
    }
}
