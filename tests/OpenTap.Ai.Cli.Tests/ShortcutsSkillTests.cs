using OpenTap.Ai.Tests;

namespace OpenTap.Ai.Cli.Tests;

/// <summary>The agent finds the CLI's keyboard-shortcuts skill and reads it through the model stand-in's `call` line.</summary>
[Collection("model server")]
public class ShortcutsSkillTests(ModelServerFixture servers)
{
    [Fact]
    public async Task AgentReadsTheKeyboardShortcutsSkill()
    {
        using var session = new AgentSession(ModelServerFixture.Model(servers.Plain), new SessionContext(Path.GetTempPath()));

        await session.PromptAsync("call read {\"path\":\"skill://keyboard-shortcuts/SKILL.md\"}", CancellationToken.None);

        // `Single` also asserts that the prompt produced exactly one tool result.
        var result = session.Messages.SelectMany(message => message.Content).OfType<ContentBlock.ToolResult>().Single();
        Assert.False(result.IsError);
        Assert.Contains("| `ctrl+q` | Quit the agent cleanly. |", string.Concat(result.Content.OfType<ContentBlock.Text>().Select(text => text.Value)));
    }
}
