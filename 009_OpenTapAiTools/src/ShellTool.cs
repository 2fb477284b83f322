/*
 * Runs one command through a shell program named by the subclass, collects its stdout and stderr
 * lines into one buffer, and returns that text followed by the exit status. Subclasses supply
 * FileName and ShellArguments, and the command text is added as one final argument, so it reaches
 * the shell unsplit. Output arrives on the process's event threads while ExecuteAsync awaits exit,
 * so the buffer and the truncation flag are guarded by locking on the buffer. A timeout or caller
 * cancellation kills the whole process tree. Only the timeout case returns a message; cancellation
 * rethrows.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Runs a command through a shell program and returns its stdout and stderr and exit code; the base
/// of BashTool and PowerShellTool.
/// </summary>
public abstract class ShellTool : ITextTool
{
    /// <summary>Output kept for the model is cut at 51,200 characters.</summary>
    private const int MaxOutputChars = 50 * 1024;

    /// <summary>The shell program.</summary>
    protected abstract string FileName { get; }

    /// <summary>Arguments placed before the command text.</summary>
    protected abstract IEnumerable<string> ShellArguments { get; }

    [Display("command", "The command to execute.")]
    public string Command { get; set; } = "";

    [Display("timeout", "Timeout in seconds. 0 or less means no timeout.")]
    public int Timeout { get; set; }

    [Display("workingDirectory", "Working directory. Defaults to the session's working directory.")]
    public string WorkingDirectory { get; set; } = "";

    [Display("env", "Extra environment variables for the command.")]
    public Dictionary<string, string> Env { get; set; } = new();

    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Execute;
    public bool AdvertiseAlways => true;

    /// <summary>Offered only on the platforms the tool's [SupportedOSPlatform] attributes name.</summary>
    public bool IsAvailable(IterationContext context) =>
        GetType().GetCustomAttributes<SupportedOSPlatformAttribute>().Any(platform => OperatingSystem.IsOSPlatform(platform.PlatformName));

    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) =>
        new("execute_" + context.ToolName, $"Allow tool '{context.ToolName}' to execute:\n{Command}");

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Command))
            return "Error: 'command' is required.";

        // An empty WorkingDirectory means the session's working directory, and a relative one is
        // resolved against it.
        var start = new ProcessStartInfo(FileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetFullPath(WorkingDirectory is { Length: > 0 } dir ? dir : ".", context.IterationContext.Session.WorkingDirectory),
        };
        foreach (var argument in ShellArguments)
            start.ArgumentList.Add(argument);
        start.ArgumentList.Add(Command);
        // A null Env is treated as empty. Each entry replaces any inherited variable of the same
        // name.
        foreach (var (name, value) in Env ?? [])
            start.Environment[name] = value;

        var output = new StringBuilder();
        var truncated = false;
        void Receive(string? line)
        {
            // A null line marks the end of that stream and is not recorded.
            if (line is null) return;
            lock (output)
            {
                // The check comes before appending, so the buffer can pass the limit by one line,
                // which the final cut trims back. Lines past the limit still go to ReportOutput
                // live.
                if (output.Length < MaxOutputChars) output.AppendLine(line);
                else truncated = true;
            }
            context.ReportOutput?.Invoke(line + "\n");
        }

        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => Receive(e.Data);
        process.ErrorDataReceived += (_, e) => Receive(e.Data);
        process.Start();
        // No input is given, so a command that reads stdin sees its end instead of waiting.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Linked so that either the caller's token or the timeout ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (Timeout > 0)
            timeout.CancelAfter(TimeSpan.FromSeconds(Timeout));
        string status;
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            status = $"Exit code: {process.ExitCode}";
        }
        catch (OperationCanceledException)
        {
            // Timeout and cancellation both end the whole process tree.
            process.Kill(entireProcessTree: true);
            // If the caller cancelled, the exception continues after the kill. Reaching the next
            // line means only the timeout fired.
            ct.ThrowIfCancellationRequested();
            status = $"Error: the command timed out after {Timeout} seconds and was killed.";
        }

        // After a kill the output handlers may still be running, so the buffer is read under the
        // same lock they use.
        lock (output)
        {
            var text = output.ToString().TrimEnd();
            // stdout and stderr lines are interleaved in arrival order. For example, 60,000
            // characters of output are cut to the first 51,200, followed by the truncation marker
            // and then the status line.
            if (truncated) text = text[..Math.Min(text.Length, MaxOutputChars)] + "\n[output truncated]";
            return text.Length > 0 ? text + "\n" + status : status;
        }
    }
}
