using System.Runtime.Versioning;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Executes PowerShell commands.
/// </summary>
[SupportedOSPlatform("windows")]
[Display("powershell", "Execute a PowerShell command. Returns stdout and stderr. Optionally provide a timeout in seconds, a working directory, and extra environment variables.")]
public class PowerShellTool : ShellTool
{
    /// <inheritdoc />
    protected override string FileName => "powershell";

    /// <inheritdoc />
    protected override IEnumerable<string> ShellArguments =>
        ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command"];
}
