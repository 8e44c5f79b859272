using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Marquee.Server.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Marquee.Server.Tests;

/// <summary>Job tests share the process-wide NOFLIX_DATA, so they run one class at a time.</summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>
/// The real program on a fresh data folder. Calls to the fixed outside hosts are sent to the stand-ins in stubs/,
/// which are started when they are not running yet.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public const string Password = "correct horse 1";
    public string DataFolder { get; }

    /// <summary>Leaves the data folder in place when disposed, for a second start on the same data.</summary>
    public bool KeepFolder { get; init; }

    public AppFactory() : this(Directory.CreateTempSubdirectory("marquee-app-").FullName) { }

    /// <summary>The program on a data folder that already exists (a second start on the same data).</summary>
    public static AppFactory On(string dataFolder, bool keepFolder = false) => new(dataFolder) { KeepFolder = keepFolder };

    /// <summary>Protected, so that the class has the one public constructor a class fixture needs.</summary>
    protected AppFactory(string dataFolder)
    {
        DataFolder = dataFolder;
        Environment.SetEnvironmentVariable("NOFLIX_DATA", DataFolder);
        Stubs.EnsureRunning();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(b => b.AddHttpMessageHandler(() => new StubRedirect())));

    /// <summary>A client that keeps cookies and sends the header ApiRequestGuard asks for.</summary>
    public HttpClient Client()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        client.DefaultRequestHeaders.Add(ApiRequestGuard.HeaderName, "1");
        return client;
    }

    /// <summary>Runs first-run setup (once) and returns an admin client signed in with the setup cookie.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var client = Client();
        var status = await client.GetFromJsonAsync<SetupStatus>("/api/setup/status");
        var res = status!.NeedsSetup
            ? await client.PostAsJsonAsync("/api/setup", new { username = "admin", password = Password, email = "admin@example.test" })
            : await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = Password });
        res.EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (KeepFolder) return;
        try { Directory.Delete(DataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private sealed record SetupStatus(bool NeedsSetup);
}

/// <summary>Sends requests for the outside hosts to the stand-ins on loopback.</summary>
public sealed class StubRedirect : DelegatingHandler
{
    private static readonly Dictionary<string, int> Ports = new(StringComparer.OrdinalIgnoreCase)
    {
        ["api.themoviedb.org"] = 9101, ["image.tmdb.org"] = 9102, ["assets.fanart.tv"] = 9102, ["www.omdbapi.com"] = 9103,
        ["webservice.fanart.tv"] = 9104, ["api.opensubtitles.com"] = 9105, ["plex.tv"] = 9106,
        ["nominatim.openstreetmap.org"] = 9107, ["itunes.apple.com"] = 9108, ["api.github.com"] = 9109,
    };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri is { } uri && Ports.TryGetValue(uri.Host, out var port))
            request.RequestUri = new UriBuilder(uri) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
        return base.SendAsync(request, ct);
    }
}

/// <summary>Starts `python3 stubs/run.py` once per test run when its ports are closed.</summary>
public static class Stubs
{
    private static readonly object Gate = new();
    public static string Root { get; } = FindRoot();

    /// <summary>Where the SMTP stand-in keeps the mails it receives (.eml files).</summary>
    public static string MailFolder { get; } = Path.Combine(Path.GetTempPath(), "marquee-stub-mail");

    public static void EnsureRunning()
    {
        lock (Gate)
        {
            if (Open(9101)) return;
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "run.py")}\" --quiet")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["STUB_MAIL_DIR"] = MailFolder } })!;
            p.OutputDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { p.Kill(true); } catch (InvalidOperationException) { } };
            for (var i = 0; i < 100 && !Open(9115); i++) Thread.Sleep(100);
        }
    }

    private static bool Open(int port)
    {
        try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Marquee.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
