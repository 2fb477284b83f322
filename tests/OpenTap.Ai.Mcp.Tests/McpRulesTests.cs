/*
 * Pins the pure rules of the MCP commands. One is how the argument of `mcp start` and the list of
 * running sessions resolve to a usage message, an attach, a failure or a launch. The other is how
 * tool permission levels round-trip through MCP tool annotations and name the approval key.
 */
namespace OpenTap.Ai.Mcp.Tests;

public class McpRulesTests
{
    /// <summary>
    /// A running session as (pid, session) with a nonzero MCP port.
    /// </summary>
    static (int, Session) Running(int pid, string name) => (pid, new Session { Name = name, McpPort = 1 });

    [Fact]
    public void StartTargetIsResolvedFromTheArgumentAndTheRunningSessions()
    {
        // The two sessions differ only in letter case, which makes a name lookup ambiguous.
        List<(int, Session)> none = [], one = [Running(10, "standalone")], two = [.. one, Running(11, "Standalone")];
        // No argument and no running session gives usage without an error.
        Assert.Equal(new McpStartTarget.Usage(null!), McpStartAction.Resolve("", none));
        Assert.Equal(10, Assert.IsType<McpStartTarget.Attach>(McpStartAction.Resolve("", one)).Pid);
        // No argument with two running sessions cannot pick one, so usage carries an error.
        Assert.NotNull(Assert.IsType<McpStartTarget.Usage>(McpStartAction.Resolve("", two)).Error);
        Assert.Equal(11, Assert.IsType<McpStartTarget.Attach>(McpStartAction.Resolve("11", two)).Pid);
        // A pid that matches no running session fails.
        Assert.IsType<McpStartTarget.Failure>(McpStartAction.Resolve("12", two));
        // Name matching ignores case, and the attach keeps the argument as typed.
        Assert.Equal("STANDALONE", Assert.IsType<McpStartTarget.Attach>(McpStartAction.Resolve("STANDALONE", one)).Type);
        // `standalone` matches both sessions regardless of case, so it fails.
        Assert.IsType<McpStartTarget.Failure>(McpStartAction.Resolve("standalone", two));
        // A name with no running session is launched.
        Assert.Equal(new McpStartTarget.Launch("editor"), McpStartAction.Resolve("editor", two));
    }

    [Theory]
    [InlineData(ToolPermissionLevel.Read, "read_mcp: s")]
    [InlineData(ToolPermissionLevel.Write, "write_mcp: s")]
    [InlineData(ToolPermissionLevel.Execute, "execute_mcp: s")]
    public void PermissionLevelsSurviveTheToolAnnotationsAndNameTheApproval(ToolPermissionLevel level, string key)
    {
        // Converts the level to annotations and back; the asserts require the level to survive
        // unchanged.
        var remote = McpToolAnnotations.ToPermissionLevel(McpToolAnnotations.FromPermissionLevel(level));
        Assert.Equal(level, remote);
        Assert.Equal(key, McpPermission.For("s", remote).Key);
    }
}
