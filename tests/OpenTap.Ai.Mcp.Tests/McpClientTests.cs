/*
 * Registers a stdio MCP server entry that launches `tap mcp start standalone` in a temporary
 * directory. It then drives an agent session through `call` prompt lines: read the server's skill,
 * load two remote tools, and call them. It checks the tool results and that approval was asked
 * once for each server and permission level. The entry goes into the shared McpServers settings
 * and is removed again in a finally block.
 */
using OpenTap.Ai.Tests;

namespace OpenTap.Ai.Mcp.Tests;

/// <summary>An agent whose McpServers entry starts `tap mcp start standalone` over stdio, driven through the model stand-in's `call` lines.</summary>
[Collection("model server")]
public class McpClientTests(ModelServerFixture servers)
{
    [Fact]
    public async Task AgentCallsRemoteToolsWithOneApprovalPerServerAndLevel()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The server is a child process of the installed `tap`, working in the test's own
        // directory via `-w`.
        var remote = new StdioMcpServer { Name = "remote", Command = McpStartTests.Tap, Arguments = "mcp start standalone -w " + dir };
        ComponentSettings<McpServers>.Current.Add(remote);
        try
        {
            using var session = new AgentSession(ModelServerFixture.Model(servers.Plain), new SessionContext(dir));
            var asked = new List<string>();
            // Records each approval key and answers with a session-long allow, so a repeated key
            // is not asked again.
            session.ApproveToolAsync = (_, request, _, _) => { asked.Add(request.Key); return Task.FromResult(ToolApproval.AllowForSessionOnly); };

            await session.PromptAsync("call read {\"path\":\"mcp:///remote/SKILL.md\"}", CancellationToken.None);
            // The remote tools must be loaded before the model can call them in the next prompt.
            await session.PromptAsync("call load_tools {\"tools\":[\"remote_bash\",\"remote_edit\"]}", CancellationToken.None);
            await session.PromptAsync("call remote_bash {\"command\":\"echo one\"}\ncall remote_bash {\"command\":\"echo two\"}\n" +
                "call remote_edit {\"path\":\"missing.txt\",\"edits\":[{\"oldText\":\"a\",\"newText\":\"b\"}]}", CancellationToken.None);

            // Tool results in order: 0 is the skill read, 1 is load_tools, 2 and 3 are the two
            // bash calls, and 4 is the edit.
            var results = session.Messages.SelectMany(message => message.Content).OfType<ContentBlock.ToolResult>().ToList();
            string Result(int index) => string.Join("\n", results[index].Content.OfType<ContentBlock.Text>().Select(text => text.Value));
            Assert.Contains("remote_bash", Result(0));
            Assert.Contains("one", Result(2));
            Assert.Contains("two", Result(3));
            // The edit targets a file that does not exist, so its result is an error.
            Assert.True(results[4].IsError);
            // The two bash calls share one execute approval and the edit adds one write approval,
            // giving two prompts in all.
            Assert.Equal(["execute_mcp: remote", "write_mcp: remote"], asked);
        }
        finally { ComponentSettings<McpServers>.Current.Remove(remote); }
    }
}
