/*
 * Checks how SessionTranscript turns the wire messages sent to the model into chat messages, and
 * how it maps a chat index back to a wire index. The helpers build user text, assistant blocks and
 * tool-result messages. The overlay test lays saved per-message display state over the rebuilt
 * messages.
 */
namespace AIPanel.Tests;

public class SessionTranscriptTests
{
    static Message User(string text) => Message.User(text);
    static Message Agent(params ContentBlock[] blocks) => new(MessageRole.Assistant, blocks);
    static Message Result(string id, string text, bool error = false) =>
        Message.ToolResults([new ContentBlock.ToolResult(id, [new ContentBlock.Text(text)], error)]);

    [Fact]
    public void Build_FoldsOneReplyAcrossEntriesAndPlacesResultsOnTheirCalls()
    {
        const string answers = """{"answers":[{"question":"Port?","answer":"80"}]}""";
        var wire = new[]
        {
            User("context\n\nhi"),
            Agent(new ContentBlock.Text("a"), new ContentBlock.ToolUse("t1", "ask_user", "{}")),
            Result("t1", answers),
            Agent(new ContentBlock.Text("b"), new ContentBlock.ToolUse("t2", "read", "{}")),
        };

        // The tool-result entry and the second assistant entry join the first assistant reply, so
        // only two chat messages come out. The ask_user result adds a questionAnswers part after
        // its call and also fills that call's output.
        var messages = SessionTranscript.Build(wire, null);

        Assert.Equal([ChatRole.User, ChatRole.Agent], messages.Select(m => m.Role));
        var parts = messages[1].Parts;
        Assert.Equal(["text", "tool", "questionAnswers", "text", "tool"], parts.Select(p => p.Kind));
        Assert.Equal(ToolCallStatus.Success, parts[1].Status);
        Assert.Equal(answers, parts[1].Output);
        // The last call got no result before the wire ended.
        Assert.Equal(ToolCallStatus.Failed, parts[4].Status);
    }

    [Fact]
    public void Build_OverlaysTypedTextEventsAndFailedTurns()
    {
        var wire = new[] { User("context\n\nhi"), Agent(new ContentBlock.Reasoning("r")), User("context\n\nagain") };
        var overlay = new[]
        {
            new MessageOverlayState { Role = ChatRole.User, Text = "hi" },
            new MessageOverlayState { Role = ChatRole.Agent, Parts = [new PartOverlayState { Kind = "reasoning", IsExpanded = true }] },
            new MessageOverlayState { Role = ChatRole.System, Text = "Compacted." },
            new MessageOverlayState { Role = ChatRole.User, Text = "again" },
            new MessageOverlayState { Role = ChatRole.Agent, ErrorTitle = "The request failed" },
        };

        // The overlay has five entries for three wire messages. Its texts replace wire text such
        // as "context\n\nhi", and its expanded flag reaches the reasoning part. The system note
        // and the failed agent turn come only from the overlay.
        var messages = SessionTranscript.Build(wire, overlay);

        Assert.Equal(["hi", "", "Compacted.", "again", ""], messages.Select(m => m.Text));
        Assert.True(messages[1].Parts[0].IsExpanded);
        Assert.Equal(ChatRole.System, messages[2].Role);
        Assert.Equal("The request failed", messages[4].ErrorTitle);
    }

    [Fact]
    public void FindWireCutIndex_CountsUserTurnsNotToolResults()
    {
        var wire = new[]
        {
            User("one"),
            Agent(new ContentBlock.ToolUse("t1", "read", "{}")),
            Result("t1", "x"),
            Agent(new ContentBlock.Text("done")),
            User("two"),
        };
        var ui = new List<ChatMessage>
        {
            new(ChatRole.User, "one"), new(ChatRole.Agent), new(ChatRole.System, "note"), new(ChatRole.User, "two"),
        };

        // Chat index 3, the second user turn, maps to wire index 4, because the tool result at
        // wire index 2 does not count as a user turn. A wire cut short before that turn, or an
        // index past the chat, gives -1.
        Assert.Equal(0, SessionTranscript.FindWireCutIndex(wire, ui, 0));
        Assert.Equal(4, SessionTranscript.FindWireCutIndex(wire, ui, 3));
        Assert.Equal(-1, SessionTranscript.FindWireCutIndex(wire.Take(3).ToList(), ui, 3));
        Assert.Equal(-1, SessionTranscript.FindWireCutIndex(wire, ui, 4));
    }
}
