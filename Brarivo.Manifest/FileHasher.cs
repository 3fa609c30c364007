using System.Security.Cryptography;
using System.Text;

namespace Brarivo.Manifest;

/// <summary>SHA-256 of files as lower-case hex, the form manifests carry.</summary>
public static class FileHasher
{
    /// <summary>
    /// Used both for the stream buffer and for each read, so progress gets at most 1,048,576 bytes
    /// per report.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>Hashes a file; <paramref name="progress"/> gets the byte count of each block as it is read.</summary>
    public static async Task<string> HashFileAsync(string path, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // FileShare.Read lets others read the file during hashing but not write to it.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            progress?.Report(read);
        }
        // Lower-case hex, 64 characters, the form HashesEqual compares against.
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>Compares two hex digests regardless of case, in time that does not depend on where they differ.</summary>
    public static bool HashesEqual(string? left, string? right) =>
        left is not null && right is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(left.ToLowerInvariant()), Encoding.ASCII.GetBytes(right.ToLowerInvariant()));
}
