/*
 * Tests sign-in against a StandIn server in three ways. In the browser flow, the launcher opens a
 * page, the page's redirect is passed to a second start of the program, and the running launcher
 * receives it through SingleInstance. In the device flow, polling must report pending, expired,
 * denied or approved. The last test refreshes a stored session. Each test's constructor puts a
 * browser script first on PATH and points BROWSER_LOG at a shared file, so each address the
 * launcher opens becomes one line there, and Dispose restores PATH. BrowserCallbackAsync reads the
 * first new line, fetches it from the server and returns the redirect's Location.
 */
using System.Text.RegularExpressions;
using Brarivo.Core.Api;
using Brarivo.Core.Auth;
using VelneTia;
using VelneTia.ViewModels;

namespace Brarivo.Tests;

/// <summary>Browser sign-in through a second start of the launcher, device sign-in, and the session's refresh.</summary>
[Collection("launcher")]
public sealed class SignInTests : IDisposable
{
    /// <summary>
    /// Static, so every test in the class appends to one log; callers count its lines before a
    /// sign-in and read the line after.
    /// </summary>
    private static readonly string BrowserLog = Path.Combine(StandIn.TempFolder(), "browser.log");
    /// <summary>
    /// The PATH from construction, which Dispose puts back.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public SignInTests()
    {
        // The stand-in browser, for these tests only: the address the launcher opens lands in BrowserLog.
        Environment.SetEnvironmentVariable("BROWSER_LOG", BrowserLog);
        // The ":" separator is Unix PATH syntax.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(StandIn.RepoRoot, "stubs", "browser") + ":" + _path);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    /// <summary>Waits for the launcher to open its sign-in page, then does what the browser does: the page's redirect is the callback.</summary>
    private static async Task<string> BrowserCallbackAsync(StandIn server, int opened)
    {
        // opened is the number of lines before this sign-in, so index opened is the address it
        // opened; after two earlier sign-ins, opened is 2 and the third line is read.
        await LauncherUi.UntilAsync(() => File.Exists(BrowserLog) && File.ReadAllLines(BrowserLog).Length > opened, "the browser to open");
        // &login=player names the account the page signs in, and since Client does not follow
        // redirects, the Location header is left to read.
        using var page = await server.Client.GetAsync(File.ReadAllLines(BrowserLog)[opened] + "&login=player");
        return page.Headers.Location!.ToString();
    }

    private static int Opened() => File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog).Length : 0;

    /// <summary>A second start of the launcher with these arguments, as the browser makes it.</summary>
    private static Task SecondStartAsync(string callback) => Task.Run(() => VelneTia.Program.Main([callback]));

    [Fact]
    public Task A_browser_sign_in_completes_through_a_second_start() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        await server.GrantAsync();
        var ui = await LauncherUi.StartAsync(server, signedIn: false, owned: false);
        // Listen makes this launcher the receiver of a second start's arguments, and disposing it
        // at the end of the test stops that.
        using var instance = SingleInstance.Listen(ui.Main);
        var opened = Opened();

        // SignInAsync is started but not yet awaited, since it can only finish after the second
        // start delivers the callback.
        var signIn = ui.Main.SignInAsync();
        Assert.IsType<SignInDialogViewModel>(await ui.DialogAsync<SignInDialogViewModel>());
        await SecondStartAsync(await BrowserCallbackAsync(server, opened));

        Assert.True(await signIn);
        Assert.Equal("player", ui.Main.AccountText);
        Assert.True(File.Exists(ui.Host.Paths.Tokens));
        // Ownership was granted before sign-in, so the Library must show the game once the session
        // exists.
        await LauncherUi.UntilAsync(() => ui.Main.Library.OwnershipText == "IN YOUR LIBRARY", "the Library to refresh");
    });

    [Fact]
    public Task Links_of_another_attempt_cancelled_or_expired_ones_are_refused_and_say_so() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server, signedIn: false, owned: false);
        using var instance = SingleInstance.Listen(ui.Main);

        // Refused runs one sign-in, alters its callback with mangle, and returns the error
        // dialog's advice; dismissing the dialog lets SignInAsync return false.
        async Task<string> Refused(Func<string, string> mangle)
        {
            var opened = Opened();
            var signIn = ui.Main.SignInAsync();
            await SecondStartAsync(mangle(await BrowserCallbackAsync(server, opened)));
            var error = await ui.DialogAsync<ErrorDialogViewModel>();
            error.DismissCommand.Execute(null);
            Assert.False(await signIn);
            return error.Advice;
        }

        Assert.Contains("different sign-in attempt", await Refused(link => Regex.Replace(link, "state=[^&]*", "state=another")));
        // Replacing the code with error=access_denied is how an OAuth redirect reports a cancelled
        // sign-in.
        Assert.Contains("cancelled in the browser", await Refused(link => Regex.Replace(link, "code=[^&]*", "error=access_denied")));
        Assert.False(ui.Host.Auth.IsSignedIn);

        // Nobody is waiting for this one any more.
        await SecondStartAsync("brarivo://auth?code=0123456789abcdef0123&state=late");
        Assert.Contains("expired", (await ui.DialogAsync<ErrorDialogViewModel>()).Advice);
    });

    [Fact]
    public async Task Device_sign_in_is_approved_denied_or_expires()
    {
        // Device codes on this server get a lifetime of 1, which the 1,100 ms wait below outlasts;
        // the second server uses its default, so its codes last through deny and approve.
        await using var server = await StandIn.StartAsync("--device-lifetime", "1");
        using var host = server.NewHost();

        // Decide posts the user's choice to the verification URI's path on the given server, as
        // the approving browser would.
        async Task Decide(StandIn on, DeviceAuthorization device, string decision) =>
            (await on.Client.PostAsync(new Uri(device.VerificationUri).PathAndQuery, new FormUrlEncodedContent(
                new Dictionary<string, string> { ["user_code"] = device.UserCode, ["decision"] = decision, ["login"] = "player" })))
            .EnsureSuccessStatusCode();

        var expiring = await host.Auth.StartDeviceSignInAsync(default);
        Assert.Equal(DevicePollResult.Pending, await host.Auth.PollDeviceSignInAsync(expiring, default));
        await Task.Delay(1100);
        Assert.Equal(DevicePollResult.Expired, await host.Auth.PollDeviceSignInAsync(expiring, default));

        await using var patient = await StandIn.StartAsync();
        using var other = patient.NewHost();
        var denied = await other.Auth.StartDeviceSignInAsync(default);
        await Decide(patient, denied, "deny");
        Assert.Equal(DevicePollResult.Denied, await other.Auth.PollDeviceSignInAsync(denied, default));

        var approved = await other.Auth.StartDeviceSignInAsync(default);
        await Decide(patient, approved, "approve");
        // WaitForDeviceSignInAsync keeps polling until a final result, unlike the single polls
        // above.
        Assert.Equal(DevicePollResult.Approved, await other.Auth.WaitForDeviceSignInAsync(approved, default));
        Assert.Equal("player", other.Auth.DisplayName);
    }

    [Fact]
    public async Task A_stored_session_is_refreshed_once_for_two_concurrent_callers()
    {
        await using var server = await StandIn.StartAsync();
        var profile = StandIn.TempFolder();
        using (var first = server.NewHost(profile))
            await server.SignInAsync(first);

        // A new start holds the stored refresh token but no access token.
        using var host = server.NewHost(profile);
        // Two concurrent requests must share one refresh, so both receive the same access token.
        var tokens = await Task.WhenAll(host.Auth.GetAccessTokenAsync(default), host.Auth.GetAccessTokenAsync(default));

        Assert.NotNull(tokens[0]);
        Assert.Equal(tokens[0], tokens[1]);
        await server.GrantAsync();
        // The refreshed token must work for an authenticated call, which now lists the granted
        // game.
        Assert.Contains("dead-air", (await host.Api.GetAccountAsync(default)).OwnedGames);

        // Signing out while a refresh is on its way leaves the account signed out.
        using var again = server.NewHost(profile);
        // The refresh is started before sign-out and awaited after it; whatever the refresh
        // returns must not sign the account back in.
        var refresh = again.Auth.GetAccessTokenAsync(default);
        await again.Auth.SignOutAsync(default);
        await refresh;
        Assert.False(again.Auth.IsSignedIn);
    }
}
