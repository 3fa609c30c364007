using System;

namespace Brarivo.Core;

public static class Bytes
{
    /// <summary>Formats a byte count as a short human-readable string.</summary>
    public static string Format(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double value = Math.Max(0, bytes);
        int index = 0;
        while (value >= 1024 && index < suffix.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return index == 0 ? $"{(long)value} B" : $"{value:0.00} {suffix[index]}";
    }

    /// <summary>Formats a transfer rate.</summary>
    public static string Speed(double bytesPerSecond) => Format((long)bytesPerSecond) + "/s";
}
