using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Brarivo.Core.Networking;

public sealed class DownloadQueue(FileDownloader downloader, ILogger logger, int maxConcurrent = 4)
{
    private readonly FileDownloader _downloader = downloader;
    private readonly ILogger _logger = logger;
    private readonly int _maxConcurrent = maxConcurrent;

    public async Task RunAsync(IReadOnlyList<DownloadRequest> requests, TransferTracker tracker, CancellationToken cancellationToken)
    {
        // An empty list returns before logging, so the tracker is never touched.
        if (requests.Count == 0) return;

        // Keeps the pool between 1 and 16 workers: 0 becomes 1, 64 becomes 16.
        var workers = Math.Clamp(_maxConcurrent, 1, 16);
        _logger.LogInformation("Starting {Count} downloads ({Workers} concurrent, {Bytes} bytes)",
            requests.Count, workers, tracker.TotalBytes);

        using var failure = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Exception? firstError = null;

        var pump = Parallel.ForEachAsync(requests, new ParallelOptions
        {
            MaxDegreeOfParallelism = workers,
            CancellationToken = failure.Token,
        }, async (request, token) =>
        {
            tracker.FileStarted(request.DisplayPath);
            var ok = false;
            try
            {
                await _downloader.DownloadAsync(request, tracker.AddBytes, token).ConfigureAwait(false);
                ok = true;
            }
            catch (Exception error) when (
                error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The first real failure stops the rest; its siblings report cancellation.
                Interlocked.CompareExchange(ref firstError, error, null);
                failure.Cancel();
            }
            finally
            {
                // Runs for every file that started, so each FileStarted gets exactly one
                // FileFinished; ok stays false on failure or cancellation.
                tracker.FileFinished(request.DisplayPath, ok);
            }
        });

        // Drain every worker before reporting, so no task still owns a file while the
        // caller cleans up the transfer, and suppress the failures cancellation caused:
        // they are cancellations, never the authored exception being reported.
        await pump.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);

        // Caller cancellation is reported in preference to a recorded failure.
        cancellationToken.ThrowIfCancellationRequested();
        if (firstError is not null)
            ExceptionDispatchInfo.Capture(firstError).Throw();
    }
}
