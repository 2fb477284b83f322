/*
 * Normalizes and compares folder paths using the host's usual case rule. Folder trims whitespace
 * and a trailing separator, SameFolder compares two such forms, and IsWithin resolves a path
 * against a directory before testing containment.
 */
namespace OpenTap.Ai.Tools;

internal static class FilePaths
{
    // Windows and macOS volumes usually use case-insensitive names.
    internal static StringComparison Comparison { get; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    internal static string Folder(string path) => Path.TrimEndingDirectorySeparator(path.Trim());

    internal static bool SameFolder(string path, string other)
        => string.Equals(Folder(path), Folder(other), Comparison);

    internal static bool IsWithin(string path, string directory)
    {
        var fullPath = Folder(Path.GetFullPath(path, directory));
        var fullDirectory = Folder(Path.GetFullPath(directory));
        // The added separator keeps siblings apart. With directory /data, the path logs/x resolves
        // to /data/logs/x and matches, while /database does not.
        return string.Equals(fullPath, fullDirectory, Comparison)
            || fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, Comparison);
    }
}
