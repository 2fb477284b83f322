using System.Diagnostics;

namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// Runs child processes, passing each line they print to a callback; Abort kills those still running.
/// </summary>
public static class ProcessHelpers
{
    private static readonly List<Process> Running = [];

    /// <summary>
    /// Runs the program and returns its exit code. Unless quiet, the command line is passed to output first.
    /// elevate has no effect of its own: the Windows installer runs elevated, and its children with it.
    /// </summary>
    public static int Exec(string fileName, string arguments, Action<string> output, bool elevate = false, bool quiet = false)
    {
        if (!quiet)
            output($"{fileName} {arguments}");
        return Run(new ProcessStartInfo(fileName, arguments), output);
    }

    public static int Run(ProcessStartInfo startInfo, Action<string> output)
    {
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output(e.Data); };
        process.Start();
        lock (Running) Running.Add(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.WaitForExit();
        lock (Running) Running.Remove(process);
        return process.ExitCode;
    }

    public static void Abort()
    {
        lock (Running)
            foreach (var process in Running)
                process.Kill(entireProcessTree: true);
    }
}
