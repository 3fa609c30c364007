/*
 * Paces transfers against a per-second byte cap with a token bucket refilled from a stopwatch.
 * Callers await ThrottleAsync before each block. A cap of zero or less lets every call through
 * immediately.
 */
using System.Diagnostics;

namespace Brarivo.Core.Networking;

/// <summary>Token bucket shared by all transfer workers. A limit of zero means unlimited.</summary>
public sealed class BandwidthLimiter
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _lock = new();

    private double _tokens;
    private double _last;

    public BandwidthLimiter(long bytesPerSecond = 0) => BytesPerSecond = bytesPerSecond;

    /// <summary>Mutable so the user can change the cap while a download is running.</summary>
    public long BytesPerSecond { get; set; }

    public async System.Threading.Tasks.Task ThrottleAsync(int bytes, System.Threading.CancellationToken cancellationToken)
    {
        while (true)
        {
            // The cap is read again on each pass, so a change made during a wait applies at the
            // next check.
            var rate = BytesPerSecond;
            if (rate <= 0)
            {
                return;
            }

            System.TimeSpan wait;
            lock (_lock)
            {
                var now = _clock.Elapsed.TotalSeconds;
                // The bucket refills by elapsed seconds times the rate and is capped at one
                // second's worth, so after idling it allows one burst of at most rate bytes.
                _tokens = System.Math.Min(rate, _tokens + (now - _last) * rate);
                _last = now;

                // A block bigger than the bucket could never be covered, so a full bucket admits
                // it and the tokens go negative, which makes later callers wait longer.
                if (_tokens >= bytes || _tokens >= rate)
                {
                    _tokens -= bytes;
                    return;
                }
                // At 1000 B/s with 200 tokens and a 500-byte block, the wait is 0.3 s.
                wait = System.TimeSpan.FromSeconds((System.Math.Min(bytes, rate) - _tokens) / rate);
            }
            await System.Threading.Tasks.Task.Delay(
                wait < System.TimeSpan.FromMilliseconds(5) ? System.TimeSpan.FromMilliseconds(5) : wait,
                cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
