using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Brarivo.Manifest;

/// <summary>
/// A semantic version: MAJOR.MINOR.PATCH with an optional -pre.release part, ordered by SemVer
/// precedence. Build metadata (+…) is rejected rather than ignored, so two different builds can never
/// compare as the same version.
/// </summary>
public sealed class SemVersion : IComparable<SemVersion>, IEquatable<SemVersion>
{
    private SemVersion(long major, long minor, long patch, string[] prerelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
    }

    public long Major { get; }
    public long Minor { get; }
    public long Patch { get; }
    public IReadOnlyList<string> Prerelease { get; }

    public static SemVersion Parse(string value) =>
        TryParse(value, out var version) ? version : throw new FormatException($"'{value}' is not a valid version.");

    public static bool TryParse(string? value, [NotNullWhen(true)] out SemVersion? version)
    {
        version = null;
        if (string.IsNullOrEmpty(value) || value.Contains('+')) return false;
        var dash = value.IndexOf('-');
        var core = (dash < 0 ? value : value[..dash]).Split('.');
        var pre = dash < 0 ? [] : value[(dash + 1)..].Split('.');
        if (core.Length != 3 || !core.All(IsNumber)) return false;
        if (pre.Any(p => p.Length == 0 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                         || (p.All(char.IsAsciiDigit) && !IsNumber(p)))) return false;
        version = new SemVersion(long.Parse(core[0], CultureInfo.InvariantCulture),
            long.Parse(core[1], CultureInfo.InvariantCulture), long.Parse(core[2], CultureInfo.InvariantCulture), pre);
        return true;
    }

    // No leading zeros, and small enough to compare as a number.
    private static bool IsNumber(string part) =>
        part.Length is > 0 and <= 18 && part.All(char.IsAsciiDigit) && (part.Length == 1 || part[0] != '0');

    public int CompareTo(SemVersion? other)
    {
        if (other is null) return 1;
        var core = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (core != 0) return core;
        // A pre-release sorts before its release.
        if (Prerelease.Count == 0 || other.Prerelease.Count == 0) return other.Prerelease.Count.CompareTo(Prerelease.Count);
        for (var i = 0; i < Math.Min(Prerelease.Count, other.Prerelease.Count); i++)
        {
            var (a, b) = (Prerelease[i], other.Prerelease[i]);
            var (aNumeric, bNumeric) = (a.All(char.IsAsciiDigit), b.All(char.IsAsciiDigit));
            var order = aNumeric && bNumeric ? long.Parse(a, CultureInfo.InvariantCulture).CompareTo(long.Parse(b, CultureInfo.InvariantCulture))
                : aNumeric != bNumeric ? (aNumeric ? -1 : 1)
                : string.CompareOrdinal(a, b);
            if (order != 0) return order;
        }
        return Prerelease.Count.CompareTo(other.Prerelease.Count);
    }

    public bool Equals(SemVersion? other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemVersion other && Equals(other);
    public override int GetHashCode() => ToString().GetHashCode(StringComparison.Ordinal);

    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (Prerelease.Count > 0 ? "-" + string.Join('.', Prerelease) : "");

    public static bool operator ==(SemVersion? left, SemVersion? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(SemVersion? left, SemVersion? right) => !(left == right);
    public static bool operator <(SemVersion? left, SemVersion? right) => Compare(left, right) < 0;
    public static bool operator >(SemVersion? left, SemVersion? right) => Compare(left, right) > 0;
    public static bool operator <=(SemVersion? left, SemVersion? right) => Compare(left, right) <= 0;
    public static bool operator >=(SemVersion? left, SemVersion? right) => Compare(left, right) >= 0;

    private static int Compare(SemVersion? left, SemVersion? right) => left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
}
