#nullable enable
#pragma warning disable CS1591 

using System.Collections.Generic;
using System.Runtime.Versioning;
namespace OpenTap.Ai.Tools;

/// <summary>
/// Execute a bash command. Returns stdout and stderr. Optionally provide a timeout in seconds, a working directory, and extra environment variables. Prefer read, write, and edit tools for file operations.
/// </summary>
[Display("bash", "Execute a bash command. Returns stdout and stderr. Optionally provide a timeout in seconds, a working directory, and extra environment variables. Prefer read, write, and edit tools for file operations.")]
[SupportedOSPlatform("osx")]
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
public class BashTool : ShellTool
{
    protected override string FileName => "bash";
    /// <summary>
    /// With -c, bash runs the next argument as a whole command string. This tool is marked for
    /// macOS and Linux only.
    /// </summary>
    protected override IEnumerable<string> ShellArguments => ["-c"];
}
