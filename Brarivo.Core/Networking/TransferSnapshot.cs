/*
 * Immutable progress figures for the UI, with a derived fraction and whole percent.
 */
namespace Brarivo.Core.Networking;

/// <summary>Point-in-time transfer progress for the UI.</summary>
public sealed record TransferSnapshot(
    long TotalBytes,
    long CompletedBytes,
    double BytesPerSecond,
    double AverageBytesPerSecond,
    System.TimeSpan? Remaining,
    int TotalFiles,
    int CompletedFiles,
    System.Collections.Generic.IReadOnlyList<string> ActiveFiles,
    bool Paused)
{
    /// <summary>
    /// A zero total reads as finished, and a completed count above the total clamps to 1.
    /// </summary>
    public double Fraction => TotalBytes > 0 ? System.Math.Clamp(CompletedBytes / (double)TotalBytes, 0, 1) : 1;
    /// <summary>
    /// Rounds down, so 99.9% shows 99.
    /// </summary>
    public int Percent => (int)System.Math.Floor(Fraction * 100);
}
