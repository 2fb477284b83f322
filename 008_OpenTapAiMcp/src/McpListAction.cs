/*
 * CLI action "mcp list" that prints each registered MCP session, sorted by process id, with its
 * name and port.
 */
using System.Linq;
using System.Threading;
using OpenTap;
using OpenTap.Cli;

namespace OpenTap.Ai.Mcp;

/// <summary>
/// Lists all running OpenTAP sessions that have MCP servers installed.
/// </summary>
[Display("list", "List running MCP sessions.", Group: "mcp", Order: -10000)]
public class McpListAction : ICliAction
{
    static readonly TraceSource log = Log.CreateSource(nameof(McpListAction));

    public int Execute(CancellationToken cancellationToken)
    {
        var sessions = McpSessionRegistry.Current.ListSessions()
            .OrderBy(session => session.Item1)
            .ToList();

        // An empty registry is reported as info and still returns 0, the same code as the success
        // path.
        if (sessions.Count == 0)
        {
            Log.Info(log, "No running MCP sessions found.");
            return 0;
        }

        Log.Info(log, "Running MCP sessions:");
        foreach (var (pid, session) in sessions)
            Log.Info(log, $"  {session.Name} (PID {pid}, MCP port {session.McpPort})");

        return 0;
    }
}
