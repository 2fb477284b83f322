/*
 * Runs the MCP host inside the current process, and its tools work relative to a directory set by
 * --working-directory or -w, defaulting to the current directory. Execute blocks on RunAsync,
 * which keeps a session context alive for the whole host run and disposes it afterwards. Execute
 * returns 0 once the host finishes without throwing.
 */
using OpenTap.Ai.Mcp;
using OpenTap.Ai.Models;
using OpenTap.Cli;

namespace OpenTap.Ai.Cli;

[Display("standalone", "Serve AI tools over MCP in this process.")]
public class StandaloneMcpSessionLauncher : IMcpSessionLauncher
{
    [CommandLineArgument("working-directory",
        ShortName = "w",
        Description = "Working directory used by tools")]
    public string WorkingDirectory { get; set; } = Environment.CurrentDirectory;

    public string Name => "standalone";
    public bool IsContextFreeHost => true;

    public int Execute(CancellationToken ct)
    {
        RunAsync(ct).GetAwaiter().GetResult();
        return 0;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var sessionContext = new SessionContext(WorkingDirectory);
        await McpHost.RunAsync(Name, sessionContext, ct, contextFreeHost: true);
    }
}
