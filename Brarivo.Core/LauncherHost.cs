using System.Net.Http;
using System.Reflection;
using Brarivo.Core.Api;
using Brarivo.Core.Auth;
using Brarivo.Core.Configuration;
using Brarivo.Core.Networking;
using Brarivo.Core.Platform;
using Brarivo.Core.SelfUpdate;
using Brarivo.Core.Updating;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core;

/// <summary>
/// The wired-together implementation the application uses for one session: configuration,
/// authentication, HTTP, API, install state, and downloads, plus the replaceable
/// <see cref="GameService"/> that the settings UI recreates when download limits and
/// concurrency change.
/// </summary>
/// <remarks>
/// The constructor performs no I/O beyond creating the profile directory, loading settings and
/// setting up the install state store, so it is safe to build immediately on startup. The
/// installation path can be passed in from outside; the application's base directory is used
/// otherwise.
/// </remarks>
public sealed class LauncherHost : IDisposable
{
    /// <summary>The launcher's deployment configuration.</summary>
    public LauncherConfig Config { get; }

    /// <summary>Every location inside the per-user profile.</summary>
    public AppPaths Paths { get; }

    /// <summary>The settings file and its atomic read-modify-write.</summary>
    public SettingsStore SettingsStore { get; }

    /// <summary>The current settings; replaced wholesale by <see cref="UpdateSettings"/>.</summary>
    public LauncherSettings Settings { get; private set; }

    /// <summary>This launcher's own version, read from the assembly.</summary>
    public SemVersion Version { get; }

    /// <summary>The logger factory everything below writes through.</summary>
    public ILoggerFactory LoggerFactory { get; }

    /// <summary>The login session; attached to <see cref="Http"/> on construction.</summary>
    public AuthSession Auth { get; }

    /// <summary>The one HTTP client every deployment-bound request goes through.</summary>
    public SecureHttpClient Http { get; }

    /// <summary>The manifest, release, and discovery operations over <see cref="Http"/>.</summary>
    public LauncherApiClient Api { get; }

    /// <summary>The single writer of <c>installed.json</c>.</summary>
    public InstallStateStore States { get; }

    /// <summary>Finds and starts the installed game.</summary>
    public GameRunner Runner { get; }

    /// <summary>
    /// Pause and resume for the bulk transfers. Survives a replaced game service, so a pause
    /// held when the player saves their settings is not silently dropped.
    /// </summary>
    public PauseGate Pause { get; } = new();
    /// <summary>
    /// The live bandwidth limiter. Lives here rather than in the game service: replacing the
    /// latter when the player saves their settings reuses this cap instead of starting
    /// uncapped.
    /// </summary>
    public BandwidthLimiter Limiter { get; }

    /// <summary>The install, update, repair, and verify operations, rebuilt when settings change.</summary>
    public GameService Game { get; private set; }

    /// <summary>Checks for and applies launcher updates.</summary>
    public LauncherSelfUpdater SelfUpdater { get; }

    /// <summary>
    /// Wires up the session.
    /// </summary>
    /// <param name="config">The deployment configuration.</param>
    /// <param name="paths">The pre-created per-user paths.</param>
    /// <param name="tokens">How the refresh token is stored.</param>
    /// <param name="loggerFactory">Where diagnostics go.</param>
    /// <param name="version">The launcher's own version; read from the assembly when omitted.</param>
    /// <param name="installDirectory">Where the launcher itself lives; the base directory when omitted.</param>
    public LauncherHost(LauncherConfig config, AppPaths paths, ITokenStore tokens,
                        ILoggerFactory loggerFactory, SemVersion? version = null, string? installDirectory = null)
    {
        Config = config;
        Paths = paths;
        LoggerFactory = loggerFactory;
        Version = version ?? CurrentVersion();
        // The install state store below is rooted here, so the directory has to exist before it is
        // built.
        Directory.CreateDirectory(paths.Root);

        SettingsStore = new SettingsStore(paths);
        Settings = SettingsStore.Load();

        // The deployment's default channel applies only when the player has not chosen one.
        if (Settings.Channels is null or { Count: 0 } && ReleaseChannels.IsValid(config.DefaultChannel) && config.DefaultChannel != ReleaseChannels.Stable)
            Settings = SettingsStore.Sanitize(Settings with { Channels = new[] { config.DefaultChannel } });

        Auth = new AuthSession(config, tokens, loggerFactory.CreateLogger<AuthSession>());
        // The pool is twice the download concurrency with a floor of 8: 6 concurrent downloads
        // give 12 connections, 2 give 8. UpdateSettings does not rebuild the client, so this size
        // stays for the session.
        Http = new SecureHttpClient(config.CreatePolicy(), config.ApiBaseUrl, Auth,
                                    userAgent: $"VelneTia/{Version}",
                                    maxConnectionsPerServer: Math.Max(8, Settings.MaxConcurrentDownloads * 2));
        // Auth and Http refer to each other: the client takes Auth as its token provider, and Auth
        // only receives the client here, after it exists.
        Auth.Attach(Http);

        Api = new LauncherApiClient(config, Http, paths.Cache, loggerFactory.CreateLogger<LauncherApiClient>());
        States = new InstallStateStore(paths.Root);
        Runner = new GameRunner(loggerFactory.CreateLogger<GameRunner>());
        // Created once; UpdateSettings changes its rate in place, so existing and new downloaders
        // share one cap.
        Limiter = new BandwidthLimiter(Settings.DownloadLimit);
        // Must come after Limiter, Pause and States, which the downloaders and installer capture.
        Game = CreateGameService();

        // The self-updater gets its own downloader, built once; it shares the limiter and pause
        // gate and is not replaced by UpdateSettings.
        SelfUpdater = new LauncherSelfUpdater(Api, CreateDownloader(), paths.LauncherUpdates,
                                              installDirectory ?? AppContext.BaseDirectory,
                                              Version, loggerFactory.CreateLogger<LauncherSelfUpdater>());
    }

    /// <summary>
    /// Stores new settings, reloads them, applies the new download limit to the shared limiter
    /// and rebuilds the game service.
    /// </summary>
    public void UpdateSettings(LauncherSettings settings)
    {
        SettingsStore.Save(settings);
        // Reloaded after saving so Settings holds what the store persisted rather than the
        // caller's object.
        Settings = SettingsStore.Load();
        Limiter.BytesPerSecond = Settings.DownloadLimit;
        // The previous service is replaced, not disposed; anything still holding it keeps the old
        // queue concurrency.
        Game = CreateGameService();
    }

    /// <summary>A downloader wired to the shared client, the live bandwidth cap, and the pause gate.</summary>
    public FileDownloader CreateDownloader() => new(Http, LoggerFactory.CreateLogger<FileDownloader>(), limiter: Limiter, pause: Pause);

    /// <summary>
    /// The install service. No patch appliers ship yet, so only file-list downloads work.
    /// </summary>
    private GameService CreateGameService()
    {
        // One downloader is shared by the queue and the installer.
        FileDownloader downloader = CreateDownloader();
        var installer = new GameInstaller(
            new DownloadQueue(downloader, LoggerFactory.CreateLogger<DownloadQueue>(), Settings.MaxConcurrentDownloads),
            downloader, States, new GameProcessGuard(),
            LoggerFactory.CreateLogger<GameInstaller>(), PatchApplierRegistry.None, pause: Pause);
        return new GameService(Config, Api, States, installer, Runner, Version,
                               LoggerFactory.CreateLogger<GameService>());
    }

    /// <summary>This launcher's version, read from the assembly's informational version.</summary>
    public static SemVersion CurrentVersion()
    {
        // The executable's own version is read first, then this assembly's.
        // SemVersion rejects build metadata, so any +… suffix is cut off before parsing;
        // anything that still does not parse reads as 1.0.0.
        string? informational = System.Reflection.Assembly.GetEntryAssembly()
                                    ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                ?? typeof(LauncherHost).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // For example "1.4.2+build.7" becomes "1.4.2"; a null attribute on both assemblies falls
        // through to 1.0.0.
        string? core = informational?.Split('+')[0];
        return core is not null && SemVersion.TryParse(core, out SemVersion? parsed) && parsed is not null
            ? parsed
            : SemVersion.Parse("1.0.0");
    }

    /// <summary>Releases the HTTP client.</summary>
    public void Dispose() => Http.Dispose();
}
