/*
 * Collects progress from concurrent workers under one lock and turns it into snapshots. Workers
 * report byte deltas and file start and finish. SetPaused records paused intervals. Snapshot
 * samples the transferred counter to derive a current rate over a 5-second window, an average over
 * unpaused time, and a remaining-time estimate.
 */
using System.Diagnostics;

namespace Brarivo.Core.Networking;

/// <summary>Aggregates progress across concurrent workers and derives throughput and a time estimate.</summary>
public sealed class TransferTracker
{
    private static readonly System.TimeSpan Window = System.TimeSpan.FromSeconds(5);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Collections.Generic.Queue<(System.TimeSpan At, long Bytes)> _samples = new();
    private readonly System.Collections.Generic.HashSet<string> _active = new(System.StringComparer.Ordinal);
    private readonly object _lock = new();

    private long _completed;
    /// <summary>
    /// _completed feeds progress and drops on a negative delta. _transferred only grows and feeds
    /// the rates, so rolled-back bytes do not lower the measured throughput.
    /// </summary>
    private long _transferred;
    private int _completedFiles;
    private System.TimeSpan _pausedTime;
    private System.TimeSpan? _pausedAt;

    public TransferTracker(long totalBytes, int totalFiles, long alreadyCompletedBytes = 0, int alreadyCompletedFiles = 0)
    {
        TotalBytes = totalBytes;
        TotalFiles = totalFiles;
        _completed = alreadyCompletedBytes;
        _completedFiles = alreadyCompletedFiles;
        // This seed means Snapshot always has an oldest sample to Peek, even on its first call.
        _samples.Enqueue((System.TimeSpan.Zero, 0));
    }

    public long TotalBytes { get; }
    public int TotalFiles { get; }

    public void AddBytes(long delta)
    {
        lock (_lock)
        {
            _completed += delta;
            if (delta > 0)
            {
                _transferred += delta;
            }
        }
    }

    public void FileStarted(string path)
    {
        lock (_lock) { _active.Add(path); }
    }

    public void FileFinished(string path, bool completed)
    {
        lock (_lock)
        {
            _active.Remove(path);
            if (completed) { _completedFiles++; }
        }
    }

    /// <summary>Pausing stops the workers, so the time spent paused must not count against the rate.</summary>
    public void SetPaused(bool paused)
    {
        lock (_lock)
        {
            if (paused && _pausedAt is null) { _pausedAt = _clock.Elapsed; return; }
            if (!paused && _pausedAt is { } started)
            {
                _pausedTime += _clock.Elapsed - started;
                _pausedAt = null;
                // Samples from before the pause would spread the resumed rate over the paused gap,
                // so the window restarts at the resume point.
                _samples.Clear();
                _samples.Enqueue((_clock.Elapsed, _transferred));
            }
        }
    }
    /// <summary>
    /// Progress now. The current rate is measured over the last few seconds; the average and the estimate
    /// leave out time spent paused, and a paused transfer reports no rate.
    /// </summary>
    public TransferSnapshot Snapshot()
    {
        lock (_lock)
        {
            var now = _clock.Elapsed;
            var paused = _pausedAt is not null;
            if (!paused)
            {
                _samples.Enqueue((now, _transferred));
                // Samples older than 5 s are dropped, but at least two are kept, so a long gap
                // between snapshots still gives a span.
                while (_samples.Count > 2 && now - _samples.Peek().At > Window)
                {
                    _samples.Dequeue();
                }
            }

            var oldest = _samples.Peek();
            var span = (now - oldest.At).TotalSeconds;
            var rate = paused || span <= 0 ? 0 : (_transferred - oldest.Bytes) / span;
            // Active time is elapsed time minus finished pauses minus any ongoing pause. For
            // example, 60 s elapsed with 10 s paused earlier gives 50 s.
            var active = (now - _pausedTime - (paused ? now - _pausedAt!.Value : System.TimeSpan.Zero)).TotalSeconds;
            var average = active > 0 ? _transferred / active : 0;
            var left = System.Math.Max(0, TotalBytes - _completed);
            // The windowed rate is preferred, with the average as fallback. For example, 40 MB
            // left at 4 MB/s gives 10 s. If nothing is left, the result is zero even while paused;
            // a paused or stalled transfer gets null.
            var speed = rate > 0 ? rate : average;
            System.TimeSpan? remaining = left == 0 ? System.TimeSpan.Zero
                : speed > 0 && !paused ? System.TimeSpan.FromSeconds(left / speed) : null;
            return new TransferSnapshot(TotalBytes, _completed, rate, average, remaining, TotalFiles, _completedFiles,
                [.. _active], paused);
        }
    }
}
