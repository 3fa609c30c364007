using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Brarivo.Core;
using Brarivo.Core.Configuration;
using Brarivo.Core.Logging;
using Brarivo.Core.Networking;
using Brarivo.Core.Updating;
using Brarivo.Core.Verification;
using Brarivo.Manifest;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brarivo.Tests;

/// <summary>The rules and error paths the install, update, verify and download jobs rest on.</summary>
public class EngineTests
{
    private static ManifestFile Entry(string path, string contents, string type = "data") => new()
    {
        Path = path, Size = Encoding.UTF8.GetByteCount(contents), Type = type,
        Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(contents))),
    };

    private static GameManifest Manifest(string version, params ManifestFile[] files) => ManifestTests.Sample(files) with
    {
        Version = version, ReleaseId = "r-" + version, Executable = files[0].Path,
    };

    private static string Folder(params (string Path, string Contents)[] files)
    {
        var root = StandIn.TempFolder();
        foreach (var (path, contents) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), contents);
        }
        return root;
    }

    [Fact]
    public async Task The_planner_downloads_everything_first_only_what_changed_on_update_and_what_is_damaged_on_repair()
    {
        var v1 = Manifest("1.0.0", Entry("Game.exe", "game v1", "executable"), Entry("data/a.pak", "aaa"), Entry("data/old.pak", "old"));
        var v2 = Manifest("1.1.0", Entry("Game.exe", "game v2", "executable"), Entry("data/a.pak", "aaa"), Entry("data/new.pak", "new"));

        var first = await UpdatePlanner.PlanAsync(v1, StandIn.TempFolder(), null, VerifyDepth.Quick);
        Assert.Equal(["Game.exe", "data/a.pak", "data/old.pak"], first.Actions.Select(a => a.File.Path));
        Assert.All(first.Actions, a => Assert.Equal(FileActionKind.DownloadFull, a.Kind));

        var root = Folder(("Game.exe", "game v1"), ("data/a.pak", "aaa"), ("data/old.pak", "old"));
        var update = await UpdatePlanner.PlanAsync(v2, root, v1, VerifyDepth.Quick);
        Assert.Equal(["Game.exe", "data/new.pak"], update.Actions.Select(a => a.File.Path));
        Assert.Equal(["data/old.pak"], update.Removals);

        File.WriteAllText(Path.Combine(root, "data/a.pak"), "aab");
        Assert.Empty((await UpdatePlanner.PlanAsync(v1, root, v1, VerifyDepth.Quick)).Actions);
        var repair = await UpdatePlanner.PlanAsync(v1, root, v1, VerifyDepth.Full);
        Assert.Equal(["data/a.pak"], repair.Actions.Select(a => a.File.Path));
    }

    private static (UpdateTransaction Transaction, TransactionJournal Journal, InstallLayout Layout) Staged()
    {
        var layout = new InstallLayout(Folder(("Game.exe", "old game"), ("gone.pak", "old data")));
        var transaction = new UpdateTransaction(layout, NullLogger.Instance);
        var target = Manifest("2.0.0", Entry("Game.exe", "new game"));
        var journal = transaction.Begin("dead-air", "1.0.0", target);
        var staging = layout.Staging(target.ReleaseId);
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, "Game.exe"), "new game");
        File.WriteAllText(Path.Combine(staging, "added.pak"), "added");
        return (transaction, journal, layout);
    }

    [Fact]
    public void A_transaction_commits_and_a_rollback_puts_every_old_file_back()
    {
        var (transaction, journal, layout) = Staged();
        journal = transaction.Commit(journal, ["Game.exe", "added.pak"], ["gone.pak"]);
        Assert.Equal("new game", File.ReadAllText(Path.Combine(layout.Root, "Game.exe")));
        Assert.False(File.Exists(Path.Combine(layout.Root, "gone.pak")));

        transaction.Rollback(journal);

        Assert.Equal("old game", File.ReadAllText(Path.Combine(layout.Root, "Game.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(layout.Root, "gone.pak")));
        Assert.False(File.Exists(Path.Combine(layout.Root, "added.pak")));
        // The new files stay staged, so running the update again does not download them again.
        Assert.True(File.Exists(Path.Combine(layout.Staging(journal.ReleaseId), "added.pak")));

        var (committed, committedJournal, committedLayout) = Staged();
        committed.Complete(committed.Commit(committedJournal, ["Game.exe", "added.pak"], ["gone.pak"]));
        Assert.Equal("added", File.ReadAllText(Path.Combine(committedLayout.Root, "added.pak")));
        Assert.False(File.Exists(committedLayout.JournalPath));
        Assert.Equal(RecoveryResult.Nothing, committed.Recover());
    }

    [Fact]
    public void Recover_after_a_crash_mid_commit_rolls_back_from_the_journal()
    {
        var (transaction, journal, layout) = Staged();
        transaction.Commit(journal, ["Game.exe", "added.pak"], ["gone.pak"]);

        // A new process finds the journal still in Committing.
        var recovered = new UpdateTransaction(layout, NullLogger.Instance).Recover();

        Assert.Equal(RecoveryResult.RolledBack, recovered);
        Assert.Equal("old game", File.ReadAllText(Path.Combine(layout.Root, "Game.exe")));
        Assert.Equal("old data", File.ReadAllText(Path.Combine(layout.Root, "gone.pak")));
        Assert.Equal(RecoveryResult.InterruptedDownload, new UpdateTransaction(layout, NullLogger.Instance).Recover());
    }

    [Fact]
    public async Task The_verifier_finds_missing_resized_changed_linked_and_unexpected_files()
    {
        var manifest = Manifest("1.0.0", Entry("Game.exe", "game", "executable"), Entry("a.pak", "aaaa"), Entry("b.pak", "bbbb"),
            Entry("c.pak", "cccc"), Entry("d.pak", "dddd"));
        var root = Folder(("Game.exe", "game"), ("a.pak", "aaaa"), ("b.pak", "bbb"), ("c.pak", "cccX"), ("extra.dat", "?"), ("crash.log", "log"));
        File.CreateSymbolicLink(Path.Combine(root, "d.pak"), Path.Combine(root, "a.pak"));

        var full = await InstallationVerifier.VerifyAsync(manifest, root, VerifyDepth.Full);
        Assert.Equal(["d.pak"], full.Missing.Select(f => f.Path));
        Assert.Equal(["b.pak", "c.pak"], full.Corrupted.Select(f => f.Path));
        Assert.Equal(["extra.dat"], full.Unexpected);

        // Integrity hashes only what the game loads; a size check still catches the truncated file.
        var integrity = await InstallationVerifier.VerifyAsync(manifest, root, VerifyDepth.Integrity);
        Assert.Equal(["b.pak"], integrity.Corrupted.Select(f => f.Path));

        // A bare existence check passes the truncated file; a size check's progress still runs to its end.
        Assert.Empty((await InstallationVerifier.VerifyAsync(manifest, root, VerifyDepth.Existence)).Corrupted);
        var reports = new List<VerifyProgress>();
        await InstallationVerifier.VerifyAsync(manifest, root, VerifyDepth.Quick, new SyncProgress<VerifyProgress>(reports.Add), parallelism: 1);
        Assert.Equal(reports[^1].TotalBytes, reports[^1].BytesChecked);
    }

    private static async Task<(WebApplication App, List<string?> Ranges)> ServeAsync(byte[] body, bool ignoreRange = false)
    {
        var ranges = new List<string?>();
        var app = WebApplication.CreateBuilder().Build();
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/file", (HttpRequest request) =>
        {
            lock (ranges) ranges.Add(request.Headers.Range.FirstOrDefault());
            return Results.Bytes(body, "application/octet-stream", enableRangeProcessing: !ignoreRange);
        });
        await app.StartAsync();
        return (app, ranges);
    }

    private static FileDownloader Downloader() => new(
        new SecureHttpClient(new NetworkPolicy(["127.0.0.1"], allowInsecureLocalhost: true), null, null!, "tests"),
        NullLogger.Instance, new DownloaderOptions { MaxNetworkAttempts = 1, BackoffBase = TimeSpan.FromMilliseconds(10) });

    private static DownloadRequest Request(WebApplication app, string destination, byte[] expected) => new()
    {
        Url = new Uri(app.Urls.First() + "/file"), Destination = destination, DisplayPath = "file",
        ExpectedSize = expected.Length, ExpectedSha256 = Convert.ToHexStringLower(SHA256.HashData(expected)), Authenticate = false,
    };

    [Fact]
    public async Task A_download_resumes_its_part_file_with_a_range_request()
    {
        var body = RandomNumberGenerator.GetBytes(300_000);
        var (app, ranges) = await ServeAsync(body);
        await using var _ = app;
        var destination = Path.Combine(StandIn.TempFolder(), "file.bin");
        File.WriteAllBytes(FileDownloader.PartPath(destination), body[..100_000]);
        long reported = 0;

        await Downloader().DownloadAsync(Request(app, destination, body), n => reported += n, default);

        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.Equal(["bytes=100000-"], ranges);
        Assert.Equal(200_000, reported);
        Assert.False(File.Exists(FileDownloader.PartPath(destination)));
    }

    [Fact]
    public async Task A_download_that_does_not_match_its_hash_is_refused_and_its_part_deleted()
    {
        var (app, _) = await ServeAsync("tampered"u8.ToArray());
        await using var __ = app;
        var destination = Path.Combine(StandIn.TempFolder(), "file.bin");

        await Assert.ThrowsAsync<DownloadVerificationException>(() =>
            Downloader().DownloadAsync(Request(app, destination, "original"u8.ToArray()), _ => { }, default));

        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(FileDownloader.PartPath(destination)));
    }

    [Fact]
    public async Task A_compressed_download_is_unpacked_and_checked_against_the_final_size_and_hash()
    {
        var final = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("DEAD AIR ", 5000)));
        using var packed = new MemoryStream();
        await using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, leaveOpen: true)) gzip.Write(final);
        var (app, _) = await ServeAsync(packed.ToArray());
        await using var __ = app;
        var destination = Path.Combine(StandIn.TempFolder(), "level.pak");

        await Downloader().DownloadAsync(Request(app, destination, packed.ToArray()) with
        {
            FinalSize = final.Length, FinalSha256 = Convert.ToHexStringLower(SHA256.HashData(final)),
        }, _ => { }, default);

        Assert.Equal(final, File.ReadAllBytes(destination));
    }

    [Fact]
    public async Task The_download_queue_reports_the_first_real_failure_not_the_cancellations_it_caused()
    {
        var body = RandomNumberGenerator.GetBytes(1000);
        var (app, _) = await ServeAsync(body);
        await using var __ = app;
        var folder = StandIn.TempFolder();
        var good = Request(app, Path.Combine(folder, "good.bin"), body);
        var missing = good with { Url = new Uri(app.Urls.First() + "/missing"), Destination = Path.Combine(folder, "missing.bin") };
        var queue = new DownloadQueue(Downloader(), NullLogger.Instance, 2);

        var error = await Assert.ThrowsAsync<LauncherException>(() =>
            queue.RunAsync([missing, good, good with { Destination = Path.Combine(folder, "other.bin") }], new TransferTracker(3000, 3), default));

        Assert.Equal(LauncherErrorKind.NotFound, error.Kind);
    }

    [Fact]
    public void The_network_policy_allows_only_configured_hosts_over_https()
    {
        var policy = NetworkPolicy.ForUrls(["https://api.brarivo.com"], ["*.cdn.brarivo.com"]);
        Assert.True(policy.IsAllowed(new Uri("https://api.brarivo.com/launcher/v1/status"), out _));
        Assert.True(policy.IsAllowed(new Uri("https://eu.cdn.brarivo.com/f"), out _));
        Assert.False(policy.IsAllowed(new Uri("https://cdn.brarivo.com/f"), out _));
        Assert.False(policy.IsAllowed(new Uri("https://evilcdn.brarivo.com/f"), out _));
        Assert.False(policy.IsAllowed(new Uri("https://api.brarivo.com.evil.net/"), out _));
        Assert.False(policy.IsAllowed(new Uri("http://api.brarivo.com/"), out _));
        Assert.False(policy.IsAllowed(new Uri("https://user:pw@api.brarivo.com/"), out _));
        Assert.False(NetworkPolicy.ForUrls(["http://127.0.0.1:5080"]).IsAllowed(new Uri("http://127.0.0.1:5080/"), out _));
        Assert.True(NetworkPolicy.ForUrls(["http://127.0.0.1:5080"], null, true).IsAllowed(new Uri("http://127.0.0.1:5080/"), out _));
        Assert.Equal(LauncherErrorKind.UnsafeContent,
            Assert.Throws<LauncherException>(() => policy.EnsureAllowed(new Uri("https://elsewhere.net/"))).Kind);
    }

    [Fact]
    public void The_redactor_removes_tokens_secrets_and_query_strings()
    {
        var line = Redactor.Redact("Authorization: Bearer abc.DEF-123 {\"refresh_token\":\"r3fr3sh\"} GET https://cdn.brarivo.com/f?sig=s3cr3t done");
        Assert.DoesNotContain("abc.DEF-123", line);
        Assert.DoesNotContain("r3fr3sh", line);
        Assert.DoesNotContain("s3cr3t", line);
        Assert.Contains("https://cdn.brarivo.com/f?[redacted]", line);
    }

    [Fact]
    public void A_missing_damaged_or_unsafe_launcher_configuration_is_refused_with_its_reason()
    {
        var folder = StandIn.TempFolder();
        var path = Path.Combine(folder, LauncherConfig.FileName);
        Assert.Contains("missing", Assert.Throws<LauncherException>(() => LauncherConfig.Load(path)).Title);
        File.WriteAllText(path, "{ \"apiBaseUrl\": ");
        Assert.Contains("damaged", Assert.Throws<LauncherException>(() => LauncherConfig.Load(path)).Title);
        File.WriteAllText(path, """{ "apiBaseUrl": "http://api.brarivo.com", "trustedKeys": { "k": "AAAA" } }""");
        Assert.Contains("HTTPS", Assert.Throws<LauncherException>(() => LauncherConfig.Load(path)).Advice);
        File.WriteAllText(path, """{ "apiBaseUrl": "https://api.brarivo.com" }""");
        Assert.Contains("signing keys", Assert.Throws<LauncherException>(() => LauncherConfig.Load(path)).Advice);
    }

    [Fact]
    public void A_corrupt_settings_file_reads_as_defaults()
    {
        var paths = new AppPaths(StandIn.TempFolder());
        File.WriteAllText(paths.Settings, "{ \"downloadLimit\": ");

        var settings = new SettingsStore(paths).Load();

        Assert.Equal(["stable"], settings.Channels);
        Assert.Equal(4, settings.MaxConcurrentDownloads);
        Assert.True(settings.AutoUpdateGame);
    }
}
