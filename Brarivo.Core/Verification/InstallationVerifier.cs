using System.IO;
using Brarivo.Manifest;

namespace Brarivo.Core.Verification;

/// <summary>How far a verification pass looks: that files exist; their sizes (and, planning an update, the recorded
/// hashes of unchanged files); the hashes of what the game loads; the hashes of everything.</summary>
public enum VerifyDepth
{
    /// <summary>
    /// Existence ignores sizes; every other depth compares sizes before anything else.
    /// </summary>
    Existence,
    Quick,
    Full,
    Integrity,
}

/// <summary>One step of a verification pass, reported as it goes.</summary>
public sealed record VerifyProgress(
    int FilesChecked,
    int TotalFiles,
    long BytesChecked,
    long TotalBytes,
    int Corrupted,
    int Missing);

/// <summary>The outcome of comparing an install against its manifest.</summary>
public sealed record VerificationReport(
    int FilesChecked,
    IReadOnlyList<ManifestFile> Healthy,
    IReadOnlyList<ManifestFile> Missing,
    IReadOnlyList<ManifestFile> Corrupted,
    IReadOnlyList<string> Unexpected)
{
    /// <summary>True when every manifest file is present and correct.</summary>
    public bool IsHealthy => Missing.Count == 0 && Corrupted.Count == 0;

    /// <summary>What a repair has to re-download.</summary>
    public IEnumerable<ManifestFile> NeedsRepair => Missing.Concat(Corrupted);
}

/// <summary>
/// Walks an install against its manifest and reports what is wrong with it.
/// </summary>
/// <remarks>
/// Three checks deliberately fail on different kinds of damage. A bare existence check
/// passes a zero-byte executable. A size check catches that and most truncations, but not
/// a size-preserving modification. The full hash catches everything and is slow enough
/// that the launcher offers it rather than doing it on every launch.
///
/// Sizes are compared before anything is hashed: it is free, and a size mismatch already
/// settles the verdict. Symlinks and other reparse points read as missing rather than
/// present, so a planted link cannot borrow the size of a real file elsewhere.
/// </remarks>
public static class InstallationVerifier
{
    /// <summary>Forwards each reported byte count to a callback.</summary>
    private sealed class Counter(Action<long> report) : IProgress<long>
    {
        /// <inheritdoc />
        public void Report(long value) => report(value);
    }

    /// <summary>
    /// Shares the manifest generator's default ignore patterns.
    /// </summary>
    private static readonly GlobMatcher Ignored = new(ManifestGeneratorOptions.DefaultIgnore);

    /// <summary>
    /// Verifies <paramref name="root"/> against <paramref name="manifest"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="VerifyDepth.Integrity"/> hashes what the game will actually load rather than
    /// the bystanders: every executable or binary, and whatever the manifest names as the
    /// executable. <see cref="VerifyDepth.Full"/> hashes every file.
    /// The caller is expected to run this off the main thread; it reads every file it covers.
    /// </remarks>
    public static async Task<VerificationReport> VerifyAsync(
        GameManifest manifest, string root, VerifyDepth depth,
        IProgress<VerifyProgress>? progress = null, CancellationToken cancellationToken = default,
        int parallelism = 2)
    {
        IReadOnlyList<ManifestFile> files = manifest.Files;
        List<ManifestFile> healthy = [], missing = [], corrupted = [];
        var gate = new object();
        long bytes = 0;
        int done = 0;

        // Only Full and Integrity hash anything; Existence and Quick decide on existence and size
        // alone.
        bool Covered(ManifestFile file)
        {
            if (depth == VerifyDepth.Full) return true;
            if (depth != VerifyDepth.Integrity) return false;
            // What the game will actually load, not the bystanders.
            return file.Type is "executable" or "binary"
                   || SafeRelativePath.CollisionKey(file.Path) == SafeRelativePath.CollisionKey(manifest.Executable);
        }

        // Progress counts bytes when anything is hashed and files otherwise. A Quick pass over 500
        // files reports a total of 500, with the done count as the checked figure.
        long coveredBytes = files.Where(Covered).Sum(f => f.Size);
        long totalBytes = depth == VerifyDepth.Existence ? files.Count
                         : coveredBytes > 0 ? coveredBytes
                         : files.Count;

        void Emit() => progress?.Report(new VerifyProgress(done, files.Count,
            coveredBytes == 0 ? done : Interlocked.Read(ref bytes), totalBytes,
            corrupted.Count, missing.Count));

        async ValueTask CheckOneAsync(ManifestFile file, CancellationToken token)
        {
            string path = SafeRelativePath.Resolve(root, file.Path);
            var info = new FileInfo(path);

            // ReparsePoint means a symlink or mount point. Treating one as missing is the
            // safe answer: repair writes a real file over it instead of following the link.
            List<ManifestFile> target;
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                target = missing;
            else if (depth != VerifyDepth.Existence && info.Length != file.Size)
                target = corrupted;
            else if (!Covered(file))
                target = healthy;
            else
            {
                // Bytes are counted as they are hashed; whatever the hash did not read is added
                // afterwards, so the byte count still advances by the file's full size.
                var counted = 0L;
                string actual;
                try
                {
                    // counted is touched only by this file's callback; bytes is shared by all
                    // workers, so it goes through Interlocked.
                    actual = await FileHasher.HashFileAsync(
                        path, new Counter(n => { counted += n; Interlocked.Add(ref bytes, n); Emit(); }),
                        token).ConfigureAwait(false);
                }
                catch (IOException) { actual = ""; }
                catch (UnauthorizedAccessException) { actual = ""; }

                // Tops up to the full size. A 10 MB file whose read failed after 4 MB adds the
                // missing 6 MB, so the count still reaches its total.
                Interlocked.Add(ref bytes, file.Size - counted);
                // A failed read leaves an empty digest. Padded to 64 characters, the length of a
                // SHA-256 hex digest, it is all spaces and cannot match, so the file counts as
                // corrupted.
                target = FileHasher.HashesEqual(actual.PadRight(64), file.Sha256) ? healthy : corrupted;
            }

            // The three lists are shared by parallel workers.
            lock (gate) target.Add(file);
            Interlocked.Increment(ref done);
            Emit();
        }

        // ParallelOptions defaults MaxDegreeOfParallelism to Environment.ProcessorCount.
        // This pass reads directly from install files, including the main game assets,
        // so it uses its own conservative cap to avoid disk thrash on integrity checks.
        await Parallel.ForEachAsync(files, new ParallelOptions
        {
            MaxDegreeOfParallelism = depth == VerifyDepth.Existence ? 8 : parallelism,
            CancellationToken = cancellationToken
        }, CheckOneAsync).ConfigureAwait(false);

        // Runs after the parallel pass, on one thread.
        IReadOnlyList<string> unexpected = FindUnexpected(manifest, root);

        // FilesChecked is the manifest count, missing files included.
        return new VerificationReport(files.Count, Sort(healthy), Sort(missing), Sort(corrupted), unexpected);
    }

    /// <summary>
    /// Lists files in the install that no manifest entry accounts for.
    /// </summary>
    /// <remarks>
    /// Reparse points are skipped, and so are files matching the default ignore patterns and
    /// the launcher's own <c>.brarivo/</c> folder. At most 10,000 entries are reported.
    /// </remarks>
    public static IReadOnlyList<string> FindUnexpected(GameManifest manifest, string root)
    {
        // A missing root yields nothing here; its manifest files are already reported missing.
        if (!Directory.Exists(root)) return [];

        // Windows and macOS filesystems are case-insensitive, so paths are compared by
        // collision key rather than as written.
        HashSet<string> expected = manifest.Files.Select(f => SafeRelativePath.CollisionKey(f.Path))
                                       .ToHashSet(StringComparer.Ordinal);
        var found = new List<string>();

        foreach (string file in Directory.EnumerateFiles(
                     root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            // Forward slashes, so the ignore patterns, the .brarivo/ prefix and the manifest keys
            // compare alike on Windows.
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (Ignored.IsMatch(relative) || relative.StartsWith(".brarivo/", StringComparison.OrdinalIgnoreCase)) continue;
            if (!expected.Contains(SafeRelativePath.CollisionKey(relative))) found.Add(relative);
            if (found.Count >= 10_000) break; // a pathological install must not blow up the list
        }

        // Sorted after the cap, so the kept entries are the first 10,000 in enumeration order, not
        // the first alphabetically.
        found.Sort(StringComparer.Ordinal);
        return found;
    }
    /// <summary>
    /// Sorts in place and returns the same list. Workers add in completion order, and ordinal order
    /// gives the same report on every run.
    /// </summary>
    private static List<ManifestFile> Sort(List<ManifestFile> files)
    {
        files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        return files;
    }
}
