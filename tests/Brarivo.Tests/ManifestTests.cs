/*
 * Exercises the manifest library without a server: path resolution that refuses escapes from an
 * install root, validation of ids, versions, hashes and duplicate paths, ECDSA signing checked
 * directly and after a JSON write and read, semantic version ordering, channel normalisation and
 * ignore globs. Sample builds one valid GameManifest, and each test changes it through record
 * `with` expressions, so a failing assertion points at the single field that was altered.
 */
using System.Security.Cryptography;
using Brarivo.Manifest;

namespace Brarivo.Tests;

public class ManifestTests
{
    /// <summary>
    /// With no files given, Sample holds one 3-byte executable whose hash is 64 'a' characters, the
    /// length of a hex SHA-256, and TotalSize is 3. With files given, TotalSize is their sizes
    /// summed, so two 3-byte files give 6, while DownloadSize stays 3 either way.
    /// </summary>
    internal static GameManifest Sample(params ManifestFile[] files) => new()
    {
        GameId = "dead-air", GameName = "DEAD AIR", Version = "1.2.0", ReleaseId = "r-120", Channel = "stable",
        MinimumLauncherVersion = "1.0.0", PublishedAt = DateTimeOffset.UnixEpoch, Executable = "DeadAir.exe",
        Files = files.Length > 0 ? files : [new ManifestFile { Path = "DeadAir.exe", Size = 3, Sha256 = new string('a', 64), Type = "executable" }],
        TotalSize = files.Length > 0 ? files.Sum(f => f.Size) : 3, DownloadSize = 3,
    };

    /// <summary>
    /// Each case leaves the root by a different route: parent steps, a parent step after a folder,
    /// an absolute Unix path, a drive-letter path, and a name with a colon. Resolve must throw
    /// ArgumentException for all five.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("data/../../outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("file.txt:stream")]
    public void A_path_that_leaves_the_root_is_refused(string path)
    {
        Assert.Throws<ArgumentException>(() => SafeRelativePath.Resolve(Path.GetTempPath(), path));
    }

    [Fact]
    public void A_nested_path_resolves_inside_the_root_and_collides_case_insensitively()
    {
        var root = Path.Combine(Path.GetTempPath(), "root");
        // A backslash and a "." segment are normalised, so data\./a.pak lands at root/data/a.pak.
        Assert.Equal(Path.Combine(root, "data", "a.pak"), SafeRelativePath.Resolve(root, @"data\./a.pak"));
        // CollisionKey must ignore case and separator style, and collapse doubled separators and
        // "." segments, so paths differing only in these ways count as the same file.
        Assert.Equal(SafeRelativePath.CollisionKey("Data/A.pak"), SafeRelativePath.CollisionKey("data\\a.PAK"));
        Assert.Equal(SafeRelativePath.CollisionKey("Data/A.pak"), SafeRelativePath.CollisionKey("Data//./A.pak"));
    }

    [Fact]
    public void A_manifest_with_a_bad_id_version_hash_or_a_duplicate_path_is_invalid()
    {
        Assert.Empty(ManifestValidator.Validate(Sample()));
        // A leading "./" on Executable still validates, so the check compares normalised paths.
        Assert.Empty(ManifestValidator.Validate(Sample() with { Executable = "./DeadAir.exe" }));
        Assert.NotEmpty(ManifestValidator.Validate(Sample() with { GameId = "Dead Air" }));
        // A two-part version is not a full semantic version.
        Assert.NotEmpty(ManifestValidator.Validate(Sample() with { Version = "1.2" }));
        var file = Sample().Files[0];
        Assert.NotEmpty(ManifestValidator.Validate(Sample(file with { Sha256 = "xyz" })));
        // deadair.EXE differs from DeadAir.exe only by case, which counts as a duplicate path.
        Assert.NotEmpty(ManifestValidator.Validate(Sample(file, file with { Path = "deadair.EXE" })));
        // Validate returns a list of problems, while EnsureValid throws ManifestFormatException;
        // here the cause is a path leaving the root.
        Assert.Throws<ManifestFormatException>(() => ManifestValidator.EnsureValid(Sample(file with { Path = "../DeadAir.exe" })));
    }

    [Fact]
    public void A_signed_manifest_verifies_and_a_changed_or_unknown_key_one_does_not()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trusted = new Dictionary<string, string> { ["k1"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        // Sign records key id k1 with the signature. Verify looks that id up in trusted, a map
        // from key id to base64 SubjectPublicKeyInfo.
        var signed = ManifestSigner.Sign(Sample(), "k1", key);

        Assert.True(ManifestSigner.Verify(signed, trusted));
        // Changing any signed field after signing must fail verification.
        Assert.False(ManifestSigner.Verify(signed with { Executable = "Other.exe" }, trusted));
        // The same key signs under id k2, which trusted lacks, so there is no key to check
        // against.
        Assert.False(ManifestSigner.Verify(ManifestSigner.Sign(Sample(), "k2", key), trusted));
        Assert.False(ManifestSigner.Verify(Sample(), trusted));
    }

    [Fact]
    public async Task A_signature_survives_a_write_and_read_of_the_manifest()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trusted = new Dictionary<string, string> { ["k1"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "manifest.json");
        // The signature has to cover a form that survives serialisation unchanged, or the copy
        // read back would fail Verify.
        await ManifestSerializer.WriteFileAsync(path, ManifestSigner.Sign(Sample(), "k1", key));

        Assert.True(ManifestSigner.Verify(await ManifestSerializer.ReadFileAsync(path), trusted));
        // Text that isn't JSON must surface as ManifestFormatException.
        await File.WriteAllTextAsync(path, "{ not json");
        await Assert.ThrowsAsync<ManifestFormatException>(() => ManifestSerializer.ReadFileAsync(path));
    }

    [Fact]
    public void Versions_order_by_semver_precedence_and_build_metadata_is_rejected()
    {
        // Numeric parts compare as numbers, not text, so 10 ranks above 9.
        Assert.True(SemVersion.Parse("1.10.0") > SemVersion.Parse("1.9.9"));
        // Numeric prerelease identifiers also compare as numbers, so beta.2 precedes beta.11.
        Assert.True(SemVersion.Parse("2.0.0-beta.2") < SemVersion.Parse("2.0.0-beta.11"));
        Assert.True(SemVersion.Parse("2.0.0-rc.1") < SemVersion.Parse("2.0.0"));
        Assert.True(SemVersion.Parse("1.0.0") <= SemVersion.Parse("1.0.0"));
        Assert.True(SemVersion.Parse("1.0.0") == SemVersion.Parse("1.0.0"));
        // Build metadata after "+" and a leading zero are both refused.
        Assert.False(SemVersion.TryParse("1.0.0+abc", out _));
        Assert.False(SemVersion.TryParse("01.0.0", out _));
        Assert.Equal("1.2.3-rc.1", SemVersion.Parse("1.2.3-rc.1").ToString());
    }

    [Fact]
    public void Channels_normalise_to_known_ones_in_order_and_are_never_empty()
    {
        // Normalize trims, lowercases, drops unknown and repeated names, and puts the rest in
        // known-channel order, so stable comes first even when listed second.
        Assert.Equal(["stable", "beta"], ReleaseChannels.Normalize([" Beta", "stable", "nonsense", "beta"]));
        // An empty or null list falls back to the default given, and an unknown default falls back
        // to stable.
        Assert.Equal(["beta"], ReleaseChannels.Normalize([], "beta"));
        Assert.Equal(["stable"], ReleaseChannels.Normalize(null, "nonsense"));
        Assert.False(ReleaseChannels.IsValid("nightly"));
    }

    [Fact]
    public void Ignore_globs_match_in_any_folder()
    {
        // DefaultIgnore must match at any folder depth, and for game.LOG regardless of extension
        // case.
        var ignored = new GlobMatcher(ManifestGeneratorOptions.DefaultIgnore);
        Assert.True(ignored.IsMatch("Saved/Logs/game.LOG"));
        Assert.True(ignored.IsMatch("Thumbs.db"));
        Assert.False(ignored.IsMatch("Content/game.pak"));
    }
}
