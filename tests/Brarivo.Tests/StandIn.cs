/*
 * Starts the StandIn web server in process on a free port over a new copy of stubs/data, and
 * builds LauncherHost objects that talk to it. StartAsync must finish before Config or NewHost are
 * used, because both read BaseUrl, which stays empty until the server has started. Client points
 * at the same server and does not follow redirects, so sign-in helpers can read a redirect's
 * Location. Each TempFolder call makes a new folder under velnetia-tests in the temp path, so
 * hosts share nothing unless a test passes them the same folder.
 */
using System.Net;
using Brarivo.Core;
using Brarivo.Core.Auth;
using Brarivo.Core.Configuration;
using Brarivo.Manifest;
using Brarivo.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brarivo.Tests;

/// <summary>The stand-in server started in the test over a copy of stubs/data, and launcher hosts built against it
/// as the launcher builds them.</summary>
public sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Found by climbing from the test output folder to the first folder that holds VelneTia.sln.
    /// </summary>
    public static string RepoRoot { get; } = FindRoot(AppContext.BaseDirectory);

    private WebApplication? _app;

    private StandIn(string data) => Data = data;

    public string Data { get; }
    public string BaseUrl { get; private set; } = "";
    public HttpClient Client { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });
    public string GameFolder => Path.Combine(Data, "games", "dead-air");

    public static async Task<StandIn> StartAsync(params string[] extraArguments)
    {
        var server = new StandIn(TempFolder());
        CopyFolder(Path.Combine(RepoRoot, "stubs", "data"), server.Data);
        // Port 0 lets the operating system pick a free port, and the address actually bound is
        // read back from Urls once started.
        server._app = StandInServer.Create(["--port", "0", "--data", server.Data, .. extraArguments]);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First();
        server.Client.BaseAddress = new Uri(server.BaseUrl);
        return server;
    }

    /// <summary>
    /// Loads the stubs config on every call and points its API and store addresses at this server.
    /// </summary>
    public LauncherConfig Config => LauncherConfig.Load(Path.Combine(RepoRoot, "stubs", LauncherConfig.FileName))
        with { ApiBaseUrl = BaseUrl, StoreUrl = BaseUrl + "/store/dead-air" };

    /// <summary>A LauncherHost as the launcher's start builds it, over its own profile folder.</summary>
    public LauncherHost NewHost(string? profile = null, string version = "1.0.0", string? installDirectory = null)
    {
        // A new profile unless one is passed, so tests reuse a profile only to check what lasts
        // across starts.
        var paths = new AppPaths(profile ?? TempFolder());
        return new LauncherHost(Config, paths, new FileTokenStore(paths.Tokens), NullLoggerFactory.Instance,
            SemVersion.Parse(version), installDirectory ?? TempFolder());
    }

    /// <summary>Signs <paramref name="host"/> in the way the browser would: the sign-in page's redirect is the callback.</summary>
    public async Task SignInAsync(LauncherHost host, string login = "player")
    {
        var pending = host.Auth.BeginBrowserSignIn();
        using var page = await Client.GetAsync(pending.AuthorizeUrl + "&login=" + login);
        // The page must answer with a redirect, whose Location is the callback
        // CompleteBrowserSignInAsync completes.
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        await host.Auth.CompleteBrowserSignInAsync(pending, page.Headers.Location!.ToString(), CancellationToken.None);
    }

    /// <summary>The test's own purchase: from now on the account owns DEAD AIR.</summary>
    public async Task GrantAsync(string account = "player") =>
        (await Client.PostAsync($"/test/grant?account={account}&game=dead-air", null)).EnsureSuccessStatusCode();

    public void Write(string relative, string contents)
    {
        var path = Path.Combine(Data, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
    }

    public async ValueTask DisposeAsync()
    {
        // _app is cleared so a second dispose skips the server.
        if (_app is not null) await _app.DisposeAsync();
        _app = null;
        Client.Dispose();
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "velnetia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the source, recreating subfolders as needed;
            // File.Copy throws if the target already exists.
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Recurses to the parent folder; trimming a trailing separator first makes GetDirectoryName
    /// return the parent instead of the same folder.
    /// </summary>
    private static string FindRoot(string from) =>
        File.Exists(Path.Combine(from, "VelneTia.sln")) ? from : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(from))!);
}
