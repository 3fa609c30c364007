/*
 * Computes a retry delay that doubles per attempt, adds up to 25% random jitter and is capped at
 * 30 seconds.
 */
namespace Brarivo.Core.Networking;

/// <summary>Exponential backoff with jitter for retryable failures.</summary>
public static class Backoff
{
    public static System.TimeSpan Delay(int attempt, System.TimeSpan? baseDelay = null)
    {
        var b = baseDelay ?? System.TimeSpan.FromSeconds(1);
        // With the 1 s default, attempt 3 gives 8000 ms; from attempt 5 on, the 30 s cap always
        // applies.
        var exponential = b.TotalMilliseconds * System.Math.Pow(2, System.Math.Min(attempt, 10));
        var jitter = System.Random.Shared.NextDouble() * 0.25 * exponential;
        return System.TimeSpan.FromMilliseconds(System.Math.Min(30_000, exponential + jitter));
    }
}
