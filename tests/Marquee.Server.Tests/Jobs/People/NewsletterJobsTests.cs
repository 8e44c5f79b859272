/*
 * Drives the newsletter through the running program's HTTP API and database. Each test first calls
 * ArrangeAsync, which gives the admin a fresh address, turns mail on, sets a public URL, clears
 * past runs and adds a movie, so there is content to send and one known recipient. The tests then
 * cover the admin settings form, preview, test mail and immediate send, a send with mail turned
 * off, the subscription endpoints with the unsubscribe link taken from a real mail's header, and a
 * scheduler pass once its send time has passed. Mails are read back with Seed.MailsToAsync,
 * filtered by a timestamp taken just before the action, so earlier mail to the same address is not
 * counted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Marquee.Server.Data;
using Marquee.Server.Newsletter;
using Marquee.Server.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Marquee.Server.Tests.Jobs.People;

/// <summary>The newsletter: admin settings, preview, test and send, the subscription, the unsubscribe link, the scheduler.</summary>
[Collection("app")]
public sealed class NewsletterJobsTests(AppFactory app) : IClassFixture<AppFactory>
{
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        // On failure the assertion message carries the numeric status and the response body, so a
        // broken endpoint shows its own error text.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Admin with a unique address, mail on, a public URL and one new movie.</summary>
    private async Task<(HttpClient admin, string address, Guid userId)> ArrangeAsync()
    {
        var admin = await app.AdminAsync();
        var userId = (await Json(await admin.GetAsync("/api/auth/me"))).GetProperty("id").GetGuid();
        // A new GUID in the address means mails read back by address belong only to this test.
        var address = $"people-{Guid.NewGuid():N}@example.test";
        await Seed.DbAsync(app, async db =>
        {
            var u = await db.Users.SingleAsync(x => x.Id == userId);
            // The opt-out is cleared because the unsubscribe test leaves it set on this same admin
            // user.
            u.Email = address; u.NewsletterOptOut = false;
        });
        await Seed.MailAsync(app);
        await Seed.SettingsAsync<GeneralSettings>(app, g => g.PublicUrl = "http://marquee.example.test");
        // Deleting earlier runs lets later queries such as SingleAsync on NewsletterRuns see only
        // the run made by the current test.
        await Seed.DbAsync(app, db => db.NewsletterRuns.ExecuteDeleteAsync());
        // At least one new movie gives the preview and the sends something to list.
        await Seed.MovieAsync(app, "Fresh Movie");
        return (admin, address, userId);
    }

    [Fact]
    public async Task Admin_settings_preview_test_mail_and_send_now()
    {
        var (admin, address, _) = await ArrangeAsync();
        // A sendAt of 25:00 is not a valid time of day, so the whole PUT is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/admin/newsletter", new { sendAt = "25:00", maxItems = 10 })).StatusCode);
        // Saving with enabled false keeps the running scheduler from sending while the manual
        // calls below are counted.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/admin/newsletter",
            new { enabled = false, frequency = "Weekly", day = "Monday", sendAt = "09:30", includeMovies = true, includeShows = true, maxItems = 10, message = "Hello all" })).StatusCode);
        var got = await Json(await admin.GetAsync("/api/admin/newsletter"));
        Assert.Equal("09:30", got.GetProperty("settings").GetProperty("sendAt").GetString());
        // smtpEnabled is true here because ArrangeAsync seeded the mail settings.
        Assert.True(got.GetProperty("smtpEnabled").GetBoolean());
        Assert.True(got.GetProperty("preview").GetProperty("movies").GetInt32() >= 1);

        var preview = await Json(await admin.GetAsync("/api/admin/newsletter/preview"));
        Assert.Contains("Fresh Movie", preview.GetProperty("html").GetString());
        Assert.Contains("Hello all", preview.GetProperty("html").GetString());

        // One timestamp covers both the test mail and the send below, which is why the later count
        // is two.
        var since = DateTime.UtcNow;
        var test = await Json(await admin.PostAsync("/api/admin/newsletter/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        // The test mail reaches the admin's address exactly once and lists the movie added in
        // ArrangeAsync.
        Assert.Contains("Fresh Movie", Assert.Single(await Seed.MailsToAsync(address, since)));

        var sent = await Json(await admin.PostAsync("/api/admin/newsletter/send", null));
        Assert.True(sent.GetProperty("recipients").GetInt32() >= 1, sent.ToString());
        // Two mails since the timestamp: the earlier test mail plus the one from this send.
        Assert.Equal(2, (await Seed.MailsToAsync(address, since, 2)).Count);
        // A manual send is stored as a run with Scheduled false and at least one recipient.
        Assert.True(await Seed.DbAsync(app, db => db.NewsletterRuns.AnyAsync(r => !r.Scheduled && r.Recipients >= 1)));
    }

    [Fact]
    public async Task Send_with_mail_off_fails_for_everyone_and_keeps_the_period_open()
    {
        var (admin, _, _) = await ArrangeAsync();
        // A second user with an address gives the send more than one recipient to fail for.
        await Seed.DbAsync(app, db =>
        {
            db.Users.Add(new User { Username = "reader", NormalizedUsername = "READER", Email = $"reader-{Guid.NewGuid():N}@example.test" });
            return Task.CompletedTask;
        });
        // An empty host turns mail off after ArrangeAsync turned it on.
        await Seed.SettingsAsync<Mail.MailSettings>(app, m => m.Host = "");
        var sent = await Json(await admin.PostAsync("/api/admin/newsletter/send", null));
        // When every send fails, no recipient is counted.
        Assert.Equal(0, sent.GetProperty("recipients").GetInt32());
        // Exactly one run exists, since ArrangeAsync cleared the others, and its Error is set.
        Assert.NotNull(await Seed.DbAsync(app, db => db.NewsletterRuns.Select(r => r.Error).SingleAsync()));
    }

    [Fact]
    public async Task Subscription_and_the_anonymous_unsubscribe_link()
    {
        var (admin, address, userId) = await ArrangeAsync();
        // ArrangeAsync cleared the opt-out, so the admin starts out subscribed.
        Assert.True((await Json(await admin.GetAsync("/api/newsletter"))).GetProperty("subscribed").GetBoolean());
        // A malformed address is refused with 400 even when subscribing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/newsletter", new { subscribed = true, email = "not-a-mail" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/newsletter", new { subscribed = false })).StatusCode);
        Assert.False((await Json(await admin.GetAsync("/api/newsletter"))).GetProperty("subscribed").GetBoolean());
        // Subscribed again before the mail below is sent, so the unsubscribe link is taken from a
        // mail to a subscriber.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/newsletter", new { subscribed = true })).StatusCode);

        // The link comes from the mail itself.
        var since = DateTime.UtcNow;
        await Json(await admin.PostAsync("/api/admin/newsletter/test", null));
        var mail = Assert.Single(await Seed.MailsToAsync(address, since));
        // The List-Unsubscribe header holds the link inside angle brackets; group 1 captures just
        // the URL.
        var header = Regex.Match(mail, @"List-Unsubscribe:\s*<([^>]+)>");
        // On failure the message shows at most the first 1500 characters of the raw mail.
        Assert.True(header.Success, mail[..Math.Min(mail.Length, 1500)]);
        // Only PathAndQuery is used below, because the link's host is the public URL set in
        // ArrangeAsync, not the test server.
        var link = new Uri(header.Groups[1].Value);

        // A client without the admin's cookies shows the link works without signing in.
        var anonymous = app.Client();
        var page = await anonymous.GetStringAsync(link.PathAndQuery);
        // A GET on the link must answer with a page holding a POST form.
        Assert.True(page.Contains("<form method=\"post\""), link + "\n" + page);
        // The POST is what sets NewsletterOptOut on the user, as the next assertion reads from the
        // database.
        var done = await anonymous.PostAsync(link.PathAndQuery, null);
        Assert.Equal(HttpStatusCode.OK, done.StatusCode);
        Assert.True(await Seed.DbAsync(app, db => db.Users.Where(u => u.Id == userId).Select(u => u.NewsletterOptOut).SingleAsync()));
        // GetStringAsync throws on an error status, so a made-up token must still get a success
        // page carrying the invalid-link text.
        Assert.Contains("This unsubscribe link is not valid", await anonymous.GetStringAsync("/newsletter/unsubscribe?token=nonsense"));
    }

    [Fact]
    public async Task Scheduler_sends_when_due()
    {
        var (_, address, _) = await ArrangeAsync();
        var since = DateTime.UtcNow;
        await Seed.SettingsAsync<NewsletterSettings>(app, n =>
        {
            n.Enabled = true; n.Frequency = NewsletterFrequency.Daily;
            // SendAt one minute before the local clock makes a daily send due at once; it is
            // formatted as HH:mm with the invariant culture to match the stored format.
            n.SendAt = DateTime.Now.AddMinutes(-1).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        });
        // One tick of the running scheduler (it ticks once a minute).
        var scheduler = app.Services.GetServices<IHostedService>().OfType<NewsletterScheduler>().Single();
        // TickAsync is non-public, so it is found by reflection, invoked with no cancellation, and
        // the returned Task is awaited; this runs one pass without waiting for the timer.
        await (Task)typeof(NewsletterScheduler).GetMethod("TickAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(scheduler, [CancellationToken.None])!;

        Assert.Single(await Seed.MailsToAsync(address, since));
        // Only one scheduled run can exist because ArrangeAsync deleted earlier runs.
        var run = await Seed.DbAsync(app, db => db.NewsletterRuns.AsNoTracking().Where(r => r.Scheduled).SingleAsync());
        Assert.True(run.Recipients >= 1 && run.Movies >= 1);
        // Disabling again keeps the live scheduler from sending during other tests that share this
        // program.
        await Seed.SettingsAsync<NewsletterSettings>(app, n => n.Enabled = false);
    }
}
