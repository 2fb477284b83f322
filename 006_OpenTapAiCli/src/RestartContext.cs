using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OpenTap.Ai.Cli;

/// <summary>
/// Carries everything needed to relaunch <c>tap ai --resume {sessionId}</c>, for example after a
/// provider switch or an explicit restart, so the process comes back on its own instead of leaving
/// the user to exit and resume by hand.
/// </summary>
public sealed class RestartContext
{
    /// <summary>
    /// Replaces the current process image with <c>file</c> plus <paramref name="argv"/>
    /// (the first entry must repeat <c>file</c>; the array's last entry must be <c>null</c>). Only
    /// returns if the exec failed.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    /// <summary>
    /// Overrides passed to the relaunched process when no checkpoint is given
    /// (<c>--model</c>/<c>--provider</c> on <c>tap ai</c>).
    /// </summary>
    public string ModelOverride { get; init; }
    public string ProviderOverride { get; init; }

    /// <summary>The install directory this process was launched from (<see cref="AppContext.BaseDirectory"/> at startup).</summary>
    public string InstallDir { get; init; } = AppContext.BaseDirectory;

    /// <summary>The working directory the relaunched <c>ai</c> should inherit (<see cref="Environment.CurrentDirectory"/> at startup).</summary>
    public string WorkingDirectory { get; init; } = Environment.CurrentDirectory;

    /// <summary>
    /// The <c>ai</c> command's arguments: always <c>ai --resume {sessionId}</c>, followed by
    /// <c>--restart-checkpoint {path}</c> when a checkpoint is provided.
    /// Without a checkpoint, <c>--manual-restart</c> plus any model and provider overrides follow.
    /// </summary>
    public IReadOnlyList<string> BuildAiArgs(string sessionId, string restartCheckpoint = null)
    {
        // The session id always comes first. A checkpoint replaces the overrides and the
        // manual-restart flag rather than adding to them.
        var args = new List<string> { "ai", "--resume", sessionId };

        if (restartCheckpoint != null)
        {
            args.Add("--restart-checkpoint");
            args.Add(restartCheckpoint);
            return args;
        }

        // Without a checkpoint, the model and provider overrides are passed again so the relaunch
        // comes back on the same provider.
        args.Add("--manual-restart");
        // Blank or whitespace-only overrides are left out, so the relaunch uses its own default
        // instead of getting an empty value.
        if (!string.IsNullOrWhiteSpace(ModelOverride))
        {
            args.Add("--model");
            args.Add(ModelOverride);
        }
        if (!string.IsNullOrWhiteSpace(ProviderOverride))
        {
            args.Add("--provider");
            args.Add(ProviderOverride);
        }
        return args;
    }

    /// <summary>
    /// Resolves the launcher to re-exec: <c>tap.exe</c> in the install directory on Windows, then
    /// <c>tap.dll</c> run through the .NET host, then a <c>tap</c> binary in the install directory,
    /// and finally a <c>PATH</c> lookup of <c>tap</c>.
    /// </summary>
    public (string FileName, IReadOnlyList<string> PrefixArgs) ResolveLauncher()
    {
        var windowsTap = Path.Combine(InstallDir, "tap.exe");
        // tap.exe is considered only on Windows. Elsewhere a stray tap.exe in the install
        // directory is ignored and tap.dll is tried next.
        if (OperatingSystem.IsWindows() && File.Exists(windowsTap))
            return (windowsTap, Array.Empty<string>());

        var tapDll = Path.Combine(InstallDir, "tap.dll");
        // Running the dll needs the .NET host, so tap.dll becomes the first argument and the
        // sub-command arguments follow it.
        if (File.Exists(tapDll))
            return (ResolveDotnet(), new[] { tapDll });

        var staticTap = Path.Combine(InstallDir, "tap");
        if (File.Exists(staticTap))
            return (staticTap, Array.Empty<string>());

        // A bare name leaves resolution to the PATH search of execvp or Process.Start.
        return ("tap", Array.Empty<string>());
    }

    /// <summary>
    /// Reuses this process's own host if it really is the .NET CLI, else the user's <c>~/.dotnet</c>
    /// install if present, else <c>dotnet</c> on <c>PATH</c>.
    /// </summary>
    static string ResolveDotnet()
    {
        var processPath = Environment.ProcessPath;
        // The file name is checked, not just the path, so a self-contained apphost is not reused
        // as if it were the .NET host.
        if (!string.IsNullOrEmpty(processPath) &&
            Path.GetFileNameWithoutExtension(processPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return processPath;
        var userDotnet = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".dotnet",
            OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet");
        return File.Exists(userDotnet) ? userDotnet : "dotnet";
    }

    /// <summary>The full command line that would be exec'd / spawned — the file, then its arguments.</summary>
    public (string FileName, IReadOnlyList<string> Arguments) BuildCommand(string sessionId, string restartCheckpoint = null)
    {
        var (fileName, prefixArgs) = ResolveLauncher();
        var args = new List<string>(prefixArgs);
        args.AddRange(BuildAiArgs(sessionId, restartCheckpoint));
        return (fileName, args);
    }

    /// <summary>
    /// Replaces this process with the launched command via <c>execvp</c>. Only returns if the
    /// exec failed. A no-op (returns false) on Windows, which has no exec-replace primitive — callers
    /// fall back to <see cref="Spawn"/> there.
    /// </summary>
    public bool TryExecReplace(string sessionId, string restartCheckpoint = null)
    {
        if (OperatingSystem.IsWindows())
            return false;

        var (fileName, arguments) = BuildCommand(sessionId, restartCheckpoint);
        if (!string.IsNullOrEmpty(WorkingDirectory))
        {
            // This has to happen before execvp, because the replaced image keeps this process's
            // current directory.
            try { Directory.SetCurrentDirectory(WorkingDirectory); }
            catch { /* best effort — the child inherits this process's cwd regardless */ }
        }

        // Two extra slots are needed, one for argv[0] and one for the terminating null. For
        // example, 3 arguments give a 5-entry array.
        var argv = new string[arguments.Count + 2];
        // By convention argv[0] repeats the program name. execvp takes the file to run from its
        // first parameter.
        argv[0] = fileName;
        for (var i = 0; i < arguments.Count; i++)
            argv[i + 1] = arguments[i];
        argv[^1] = null; // NULL-terminate, as execvp(3) requires

        // On success this call never returns. Reaching the next line means the exec failed.
        execvp(fileName, argv);
        return false; // exec failed; the caller falls back to another way of restarting
    }

    /// <summary>
    /// Starts the launched command as a new process in <see cref="WorkingDirectory"/>.
    /// </summary>
    public Process Spawn(string sessionId, string restartCheckpoint = null)
    {
        var (fileName, arguments) = BuildCommand(sessionId, restartCheckpoint);
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
        };
        foreach (var arg in arguments)
            startInfo.ArgumentList.Add(arg);
        // A null result from Process.Start is turned into an exception, so callers always get a
        // live process or a throw.
        return Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start '{fileName}'.");
    }
}
