/*
 * Immutable three-part version that keeps every part at zero or above, parses only the strict
 * "a.b.c" text, and orders numerically by major, then minor, then patch. Equality, hashing and all
 * six operators are built on CompareTo, so they always agree with each other. The operators accept
 * null, placing it below any version and treating two nulls as equal. ToString writes the same
 * dotted form that TryParse reads.
 */
using System.Diagnostics.CodeAnalysis;

namespace OverlayOS.Domain.ValueObjects;

/// <summary>
/// A semantic version (major.minor.patch) with numeric ordering, so 1.10.0 is newer than 1.9.0.
/// </summary>
public sealed class SemanticVersion : IEquatable<SemanticVersion>, IComparable<SemanticVersion>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SemanticVersion"/> class.
    /// </summary>
    public SemanticVersion(int major, int minor, int patch)
    {
        // Any negative part throws. TryParse can never reach this throw, because it accepts only
        // ASCII digits.
        if (major < 0 || minor < 0 || patch < 0)
        {
            throw new ArgumentException("Version parts must not be negative.");
        }

        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>Gets the major part.</summary>
    public int Major { get; }

    /// <summary>Gets the minor part.</summary>
    public int Minor { get; }

    /// <summary>Gets the patch part.</summary>
    public int Patch { get; }

    /// <summary>
    /// Parses "major.minor.patch"; anything else (missing parts, signs, letters) fails.
    /// </summary>
    public static bool TryParse(string? value, [NotNullWhen(true)] out SemanticVersion? version)
    {
        // Every false return leaves version null, which is what the NotNullWhen(true) attribute
        // promises callers.
        version = null;
        var parts = value?.Trim().Split('.');
        if (parts is not { Length: 3 })
        {
            return false;
        }

        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // The empty check rejects "1..3". The digit check rejects signs and inner spaces such
            // as "+1" or " 1", which int.TryParse would otherwise accept. int.TryParse still fails
            // on overflow, such as "99999999999".
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], out numbers[i]))
            {
                return false;
            }
        }

        version = new SemanticVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <inheritdoc />
    public int CompareTo(SemanticVersion? other)
    {
        // Any version sorts after null.
        if (other is null)
        {
            return 1;
        }

        // Example: 1.10.0 against 1.9.0 ties on major, then 10 beats 9 on minor, so the patch is
        // never compared.
        var result = Major.CompareTo(other.Major);
        if (result == 0)
        {
            result = Minor.CompareTo(other.Minor);
        }

        return result == 0 ? Patch.CompareTo(other.Patch) : result;
    }

    /// <inheritdoc />
    public bool Equals(SemanticVersion? other) => other is not null && CompareTo(other) == 0;

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as SemanticVersion);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

    /// <inheritdoc />
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    /// <summary>Equality operator.</summary>
    public static bool operator ==(SemanticVersion? left, SemanticVersion? right) =>
        left is null ? right is null : left.Equals(right);

    /// <summary>Inequality operator.</summary>
    public static bool operator !=(SemanticVersion? left, SemanticVersion? right) => !(left == right);

    /// <summary>Less-than operator.</summary>
    public static bool operator <(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) < 0;

    /// <summary>Greater-than operator.</summary>
    public static bool operator >(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) > 0;

    /// <summary>Less-than-or-equal operator.</summary>
    public static bool operator <=(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) <= 0;

    /// <summary>Greater-than-or-equal operator.</summary>
    public static bool operator >=(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) >= 0;

    /// <summary>
    /// The operators go through this helper because CompareTo cannot be called on a null left side.
    /// Null sorts below any version, and two nulls compare as 0.
    /// </summary>
    private static int Compare(SemanticVersion? left, SemanticVersion? right) =>
        left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
}
