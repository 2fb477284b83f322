namespace OpenTap.Ai.Cli;

/// <summary>Resolves the path argument of CLI commands, including the <c>~</c> shorthand for the user's home directory.</summary>
internal static class PathInput
{
    /// <summary>
    /// Expands a leading <c>~</c> to the user's home directory, then makes the path absolute
    /// against <paramref name="workingDirectory"/>.
    /// </summary>
    internal static string Resolve(string path, string workingDirectory)
    {
        // Only "~/" is expanded, plus "~\" on Windows. A bare "~" or "~user" is left alone and
        // resolved as a relative name.
        if (path.StartsWith("~/", StringComparison.Ordinal) || (OperatingSystem.IsWindows() && path.StartsWith(@"~\", StringComparison.Ordinal)))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home))
                throw new IOException("User profile directory is unavailable.");

            // path[2..] drops the tilde and the separator. For example, "~/logs/a.txt" with home
            // "/home/u" becomes "/home/u/logs/a.txt".
            path = Path.Combine(home, path[2..]);
        }

        // An already absolute path ignores workingDirectory. A relative one is joined to it and
        // normalised.
        return Path.GetFullPath(path, workingDirectory);
    }
}
