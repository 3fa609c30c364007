/*
 * Downloads one manifest file into a .part file beside its destination and checks it against the
 * expected size and SHA-256 before moving it into place. DownloadAsync repeats AttemptAsync while
 * IsTransient accepts the error. Each attempt first rehashes any bytes already in the .part and
 * then asks the server for the rest with a range request. If FinalSha256 is set, the verified
 * .part is gzip-decompressed and checked again before installing. Progress goes to onBytes as
 * signed deltas: negative values take back bytes that were counted earlier and then discarded.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Brarivo.Manifest;

namespace Brarivo.Core.Networking;

/// <summary>
/// Downloads files with resume (<c>.part</c> continuation via range request), retries with
/// exponential backoff and jitter, and verifies every byte: hash of the downloaded bytes, and
/// size-then-hash afterward for compressed payloads. Only transient problems are retried.
/// </summary>
public sealed class FileDownloader
{
    private SecureHttpClient _http;
    private Microsoft.Extensions.Logging.ILogger _logger;
    private BandwidthLimiter? _limiter;
    private PauseGate? _pause;
    private readonly DownloaderOptions _options;

    /// <summary>
    /// Passing no options falls back to a default DownloaderOptions. The limiter and pause gate may
    /// be null, and then the copy loop skips them.
    /// </summary>
    public FileDownloader(SecureHttpClient http, ILogger logger, DownloaderOptions? options = null, BandwidthLimiter? limiter = null, PauseGate? pause = null)
    {
        _http = http;
        _logger = logger;
        _limiter = limiter;
        _pause = pause;
        _options = options ?? new DownloaderOptions();
    }

    /// <summary>
    /// The .part path is the only state kept between attempts and runs, and it is what lets a later
    /// attempt resume.
    /// </summary>
    public static string PartPath(string destination) => destination + ".part";

    public async Task DownloadAsync(DownloadRequest request, Action<long> onBytes, CancellationToken cancellationToken)
    {
        // The exception filter lets attempts 0 through MaxNetworkAttempts−1 retry. With
        // MaxNetworkAttempts = 3, attempts 0, 1 and 2 retry and the error from attempt 3
        // propagates, so there are four tries in all. Cancelling the token during the backoff
        // delay ends the loop.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await AttemptAsync(request, onBytes, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < _options.MaxNetworkAttempts && IsTransient(ex, cancellationToken))
            {
                _logger.LogWarning("Download attempt {Attempt} failed for {Path}: {Message}; retrying", attempt + 1, request.DisplayPath, ex.Message);
                await Task.Delay(Backoff.Delay(attempt, _options.BackoffBase), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task AttemptAsync(DownloadRequest request, Action<long> onBytes, CancellationToken cancellationToken)
    {
        string part = PartPath(request.Destination);
        using var final = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        Directory.CreateDirectory(Path.GetDirectoryName(request.Destination)!);
        // The length of the existing partial file is the resume offset. A partial longer than the
        // expected size cannot be a prefix of the file, so it is removed and its bytes are taken
        // back from progress.
        long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (offset > request.ExpectedSize)
        {
            _logger.LogInformation("Discarding oversized partial file for {Path}", request.DisplayPath);
            onBytes(-offset);
            File.Delete(part);
            offset = 0;
        }

        // A zero-byte file needs no request: an empty .part is created, and the hash and move
        // below still run on it.
        if (request.ExpectedSize == 0)
        {
            await File.WriteAllBytesAsync(part, [], cancellationToken).ConfigureAwait(false);
        }

        // Bytes already on disk are fed to the hash first, so the digest covers the whole file and
        // not only what this attempt downloads.
        if (offset > 0)
        {
            await using var read = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            var buffer = new byte[1 << 20];
            int n;
            while ((n = await read.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                final.AppendData(buffer, 0, n);
            }
        }

        if (offset < request.ExpectedSize)
        {
            // When resuming, the range is open-ended from the offset to the end of the file.
            using var message = await _http.GetAsync(request.Url, offset > 0 ? new RangeHeaderValue(offset, null) : null, request.Authenticate, cancellationToken).ConfigureAwait(false);
            // A 416 reply means the stored offset is unusable. The part is deleted, so the next
            // attempt starts from zero.
            if (message.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                onBytes(-offset);
                File.Delete(part);
                throw new DownloadVerificationException("The server rejected the resume range; starting over.");
            }
            await SecureHttpClient.EnsureSuccessAsync(message).ConfigureAwait(false);
            // A plain 200 reply to a range request carries the whole file. In that case the prefix
            // hash is reset, and the stream is opened with Create, which truncates the part and
            // writes over it from byte 0.
            bool resumed = offset > 0 && message.StatusCode == HttpStatusCode.PartialContent;
            if (offset > 0 && message.StatusCode == HttpStatusCode.PartialContent && message.Content.Headers.ContentRange?.From != offset)
            {
                // The server resumed at the wrong offset; appending would corrupt the file.
                onBytes(-offset);
                File.Delete(part);
                throw new DownloadVerificationException("The server resumed from the wrong position.");
            }
            if (resumed)
            {
                _logger.LogInformation("Resuming {Path} at {Offset} bytes", request.DisplayPath, offset);
            }
            else if (offset > 0)
            {
                _logger.LogInformation("Server does not support resume for {Path}; restarting", request.DisplayPath);
                onBytes(-offset);
                final.GetHashAndReset();
                offset = 0;
            }

            await using var target = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);
            await using var source = await message.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[256 << 10];
            long written = offset;

            while (true)
            {
                if (_pause is not null)
                {
                    await _pause.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                }

                int read;
                // Each read gets its own timer linked to the caller's token. A cancellation that
                // did not come from the caller is turned into a TimeoutException, which
                // IsTransient retries.
                using (var stallTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    stallTimeout.CancelAfter(_options.ReadTimeout);
                    try
                    {
                        read = await source.ReadAsync(buffer, stallTimeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        throw new TimeoutException("The download stalled.");
                    }
                }
                if (read == 0)
                {
                    break;
                }

                // The size limit is checked before writing. For example, with an expected 1000
                // bytes, 900 written and 200 just read, 1100 > 1000, so the part is discarded.
                if (written + read > request.ExpectedSize)
                {
                    // The handle was opened with FileShare.None and has to be released before the
                    // part can be deleted.
                    await target.DisposeAsync().ConfigureAwait(false);
                    onBytes(-written);
                    File.Delete(part);
                    throw new DownloadVerificationException("The server sent more data than the manifest allows.");
                }

                if (_limiter is not null)
                {
                    await _limiter.ThrottleAsync(read, cancellationToken).ConfigureAwait(false);
                }
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                final.AppendData(buffer, 0, read);
                written += read;
                onBytes(read);
            }

            await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            // After the async flush, the data is flushed through to disk, so a resumed part never
            // points past what was actually stored.
            target.Flush(flushToDisk: true);
            // A short body throws IOException. IsTransient treats this as retryable, and the next
            // attempt resumes from the bytes already written.
            if (written < request.ExpectedSize)
            {
                throw new IOException($"The connection closed early ({written} of {request.ExpectedSize} bytes).");
            }
        }

        // The digest is lowercase hex and is compared with the manifest value by
        // FileHasher.HashesEqual.
        string digest = Convert.ToHexString(final.GetHashAndReset()).ToLowerInvariant();
        if (!FileHasher.HashesEqual(digest, request.ExpectedSha256))
        {
            onBytes(-request.ExpectedSize);
            File.Delete(part);
            throw new DownloadVerificationException($"SHA-256 mismatch (expected {request.ExpectedSha256[..12]}..., got {digest[..12]}...).");
        }

        // A non-null FinalSha256 marks a compressed payload. The hash just checked belongs to the
        // compressed bytes, and the decompressed output has to pass its own check.
        if (request.FinalSha256 != null)
        {
            await DecompressAndVerifyAsync(request, part, onBytes, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            File.Move(part, request.Destination, overwrite: true);
        }
    }

    /// <summary>Decompresses a verified <c>.part</c> to a sibling file, verifies size and hash, then atomically installs it.</summary>
    private static async Task DecompressAndVerifyAsync(DownloadRequest request, string part, Action<long> onBytes, CancellationToken cancellationToken)
    {
        // Output is written to a separate .unpack file, so the destination is only replaced by the
        // Move once the output has been verified.
        string unpacked = request.Destination + ".unpack";
        try
        {
            await using (var source = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            await using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            await using (var target = new FileStream(unpacked, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                var buffer = new byte[1 << 20];
                long total = 0;
                int read;
                while ((read = await gzip.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Checking the running total during decompression stops a small archive from
                    // expanding past FinalSize before anything is written to disk.
                    if (total > request.FinalSize)
                    {
                        throw new DownloadVerificationException("Decompressed file is larger than expected.");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }

            string actual = await FileHasher.HashFileAsync(unpacked, null, cancellationToken).ConfigureAwait(false);
            long length = new FileInfo(unpacked).Length;
            if (length != request.FinalSize || !FileHasher.HashesEqual(actual, request.FinalSha256!))
            {
                throw new DownloadVerificationException("Decompressed file does not match the manifest.");
            }

            File.Move(unpacked, request.Destination, overwrite: true);
            File.Delete(part);
        }
        catch (Exception ex) when (ex is InvalidDataException or DownloadVerificationException)
        {
            File.Delete(unpacked);
            File.Delete(part);
            onBytes(-request.ExpectedSize);
            throw ex as DownloadVerificationException ?? new DownloadVerificationException("The compressed file is damaged.");
        }
    }

    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
    {
        // Once the caller has cancelled, no error is retried.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        return ex switch
        {
            LauncherException launcher => launcher.Kind is LauncherErrorKind.Network or LauncherErrorKind.Timeout or LauncherErrorKind.ServerUnavailable,
            HttpRequestException http => http.StatusCode is not { } code || code >= HttpStatusCode.InternalServerError || code is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests,
            TimeoutException or System.Net.Sockets.SocketException => true,
            IOException io => io is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException && !IsDiskFull(io),
            _ => false
        };
    }

    /// <summary>
    /// Only the low 16 bits of HResult are compared. For example, 0x80070070 &amp; 0xFFFF gives
    /// 0x70, which is 112.
    /// </summary>
    public static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) switch
    {
        39 or 112 => true, // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL
        _ => false
    };
}
