/*
 * Parses and prints versions made of up to three dot-separated integers, with an optional
 * pre-release after the first dash; parts that are left out count as zero.
 */
namespace Keysight.SmartInstaller.Models;

/// <summary>
/// major.minor.patch, with an optional pre-release after '-'.
/// </summary>
public record SemanticVersion(int Major, int Minor, int Patch, string? PreRelease = null)
{
    public static bool TryParse(string? text, out SemanticVersion version)
    {
        version = new SemanticVersion(0, 0, 0);
        // The split takes at most two pieces, so any later dash stays in the pre-release:
        // "1.2-rc-1" gives "1.2" and "rc-1", which is version 1.2.0-rc-1. Blank text fails,
        // because its one empty part is not an integer, and version is then left at 0.0.0.
        var parts = (text ?? "").Trim().Split('-', 2);
        var numbers = parts[0].Split('.');
        if (numbers.Length > 3 || !numbers.All(n => int.TryParse(n, out _))) return false;
        int At(int i) => i < numbers.Length ? int.Parse(numbers[i]) : 0;
        version = new SemanticVersion(At(0), At(1), At(2), parts.Length > 1 ? parts[1] : null);
        return true;
    }

    public override string ToString() => $"{Major}.{Minor}.{Patch}" + (PreRelease is null ? "" : "-" + PreRelease);
}
