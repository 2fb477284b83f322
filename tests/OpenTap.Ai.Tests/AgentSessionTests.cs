/*
 * Drives agent sessions against the shared test model servers (plain, slow and small context),
 * mostly over several client and endpoint kinds. It covers tool calls with approvals, steering and
 * cancelling a turn, continuing a reply cut at the output limit, replacing an oversized tool
 * result, compaction by hand and by threshold, token counting, and saving and resuming sessions.
 * Tests that change the shared AiSettings put them back in a finally block.
 */
using OpenTap.Ai.Providers.OpenAI;
using OpenTap.Ai.Sessions;
using OpenTap.Ai.Settings;
using OpenTap.Ai.Tools;
using static OpenTap.Ai.Tests.ModelServerFixture;

namespace OpenTap.Ai.Tests;

[Collection("model server")]
public class AgentSessionTests(ModelServerFixture servers)
{
    /// <summary>
    /// Makes the model server call the `note` tool, which repeats `hi` twice and replies `noted
    /// hihi`.
    /// </summary>
    private const string NoteCall = "call note {\"text\":\"hi\",\"repeat\":2}";

    /// <summary>
    /// Each session works in its own fresh temporary directory.
    /// </summary>
    private static AgentSession Session(ModelInfo model) =>
        new(model, new SessionContext(Directory.CreateTempSubdirectory().FullName));

    /// <summary>
    /// Text of the most recent assistant message.
    /// </summary>
    private static string LastText(AgentSession session) => string.Concat(session.Messages
        .Last(message => message.Role == MessageRole.Assistant).Content.OfType<ContentBlock.Text>().Select(text => text.Value));

    [Theory]
    [InlineData(ModelClientKind.OpenAI, OpenAIEndpointKind.Responses)]
    [InlineData(ModelClientKind.OpenAI, OpenAIEndpointKind.Chat)]
    [InlineData(ModelClientKind.Anthropic, OpenAIEndpointKind.Responses)]
    public async Task A_turn_calls_a_discovered_tool_and_quotes_its_result(ModelClientKind client, OpenAIEndpointKind endpoint)
    {
        using var session = Session(Model(servers.Plain, client, endpoint));
        var events = new List<AgentEvent>();
        var asked = 0;
        session.OnEvent += events.Add;
        session.ApproveToolAsync = (_, _, _, _) => { asked++; return Task.FromResult(ToolApproval.AllowOnce); };

        await session.PromptAsync(NoteCall, CancellationToken.None);

        // The note call needs execute permission, so the approver is asked exactly once.
        Assert.Equal(1, asked);
        Assert.Contains(events, e => e is AgentEvent.ToolExecutionStarted { Name: "note" });
        Assert.Contains(events, e => e is AgentEvent.ToolOutput { Name: "note", IsError: false });
        Assert.Equal("The tool returned: \"noted hihi\"", string.Concat(events.OfType<AgentEvent.AssistantText>().Select(e => e.Text)));
        // The turn ends with TurnComplete as its final event.
        Assert.IsType<AgentEvent.TurnComplete>(events[^1]);
        Assert.True(session.Usage.InputTokens > 0 && session.Usage.OutputTokens > 0);
        // Two requests were made, the tool call and the reply after it; neither has a known price.
        Assert.Equal(2, session.Cost.UnpricedRequests);
    }

    [Fact]
    public async Task Approval_answers_are_honoured_and_remembered()
    {
        var settings = ComponentSettings<AiSettings>.Current;
        // Answers are handed out in order: deny first, then allow for this session, then allow
        // always.
        var answers = new Queue<ToolApproval>([ToolApproval.DenyOnce, ToolApproval.AllowForSessionOnly, ToolApproval.AllowAlways]);
        var asked = 0;
        Task<ToolApproval> Ask(ResolvedTool tool, ToolPermissionRequest request, ToolCallContext context, CancellationToken ct)
        {
            asked++;
            return Task.FromResult(answers.Dequeue());
        }
        try
        {
            using (var session = Session(Model(servers.Plain)))
            {
                session.ApproveToolAsync = Ask;
                await session.PromptAsync(NoteCall, CancellationToken.None);
                // The first answer denies, and the assistant's reply reports the denial.
                Assert.Contains("denied permission", LastText(session));
                await session.PromptAsync(NoteCall, CancellationToken.None);
                // The second prompt is allowed for the session, and the third is not asked again,
                // so only two answers are used.
                await session.PromptAsync(NoteCall, CancellationToken.None);
                Assert.Contains("noted hihi", LastText(session));
                Assert.Equal(2, asked);
                // A session-only allow is not written to the settings.
                Assert.DoesNotContain(settings.ToolPermissions, entry => entry.Key == "execute_note");
            }
            // The first new session takes the third answer, allow always. The second finds the
            // stored permission and does not ask, for three answers in all.
            for (var i = 0; i < 2; i++)
            {
                using var session = Session(Model(servers.Plain));
                session.ApproveToolAsync = Ask;
                await session.PromptAsync(NoteCall, CancellationToken.None);
                Assert.Contains("noted hihi", LastText(session));
            }
            Assert.Equal(3, asked);
            Assert.Contains(settings.ToolPermissions, entry => entry is { Key: "execute_note", Permission: ToolPermissionState.Allow });
        }
        finally
        {
            // Removes the stored permission and saves, since the settings are shared.
            settings.ToolPermissions.RemoveAll(entry => entry.Key == "execute_note");
            settings.Save();
        }
    }

    [Fact]
    public async Task Steering_while_a_turn_runs_is_answered_before_it_ends()
    {
        using var session = Session(Model(servers.Slow));
        var steered = false;
        // The `!steered` check makes only the first assistant text send a steering message while
        // the slow turn is still streaming.
        session.OnEvent += e => steered |= e is AgentEvent.AssistantText && !steered && session.TrySteer("steered");

        await session.PromptAsync("one two three four five", CancellationToken.None);

        Assert.True(steered);
        // The steering message is answered within the same turn, and the queue is empty after.
        Assert.Equal("steered", LastText(session));
        Assert.Empty(session.PendingSteeringMessages);
    }

    [Fact]
    public async Task Cancelling_a_turn_stops_the_stream_and_reports_it()
    {
        using var session = Session(Model(servers.Slow));
        using var cancel = new CancellationTokenSource();
        var events = new List<AgentEvent>();
        session.OnEvent += e =>
        {
            events.Add(e);
            // Cancels as soon as streamed text arrives, part way through the slow reply.
            if (e is AgentEvent.AssistantText) cancel.Cancel();
        };

        var iteration = await session.PromptAsync("one two three four five", cancel.Token);

        Assert.True(iteration.Cancelled);
        Assert.IsType<AgentEvent.Cancelled>(events[^1]);
        // A cancelled turn ends with Cancelled and never reports TurnComplete.
        Assert.DoesNotContain(events, e => e is AgentEvent.TurnComplete);
    }

    [Theory]
    [InlineData(ModelClientKind.OpenAI, OpenAIEndpointKind.Responses)]
    [InlineData(ModelClientKind.OpenAI, OpenAIEndpointKind.Chat)]
    [InlineData(ModelClientKind.Anthropic, OpenAIEndpointKind.Responses)]
    public async Task A_reply_cut_at_the_output_limit_is_continued(ModelClientKind client, OpenAIEndpointKind endpoint)
    {
        // An output limit of 2 cuts every reply short, so continuing never finishes the text.
        using var session = Session(Model(servers.Plain, client, endpoint, maxOutput: 2));

        await session.PromptAsync("a reply much longer than eight characters", CancellationToken.None);

        // Each continuation adds a message holding only the continue prompt, and it stops after
        // the maximum number of continuations.
        Assert.Equal(AgentSession.MaxAutoContinuations, session.Messages.Count(message =>
            message.Content is [ContentBlock.Text { Value: AgentSession.ContinuePrompt }]));
    }

    [Fact]
    public async Task A_tool_result_too_long_for_the_context_is_replaced_and_retried()
    {
        using var session = Session(Model(servers.Small));
        session.ApproveToolAsync = (_, _, _, _) => Task.FromResult(ToolApproval.AllowOnce);

        // 10 characters repeated 1000 times gives a 10,000-character result, too large for the
        // small context.
        await session.PromptAsync("call note {\"text\":\"0123456789\",\"repeat\":1000}", CancellationToken.None);

        Assert.Contains("exceeded the model's context limit", LastText(session));
        var result = session.Messages.SelectMany(message => message.Content).OfType<ContentBlock.ToolResult>().Single();
        // The one tool result left in the history is marked as an error, in place of the oversized
        // text.
        Assert.True(result.IsError);
    }

    [Fact]
    public async Task Manual_compaction_covers_the_history_and_the_conversation_continues()
    {
        using var session = Session(Model(servers.Plain, compaction: true));
        var events = new List<AgentEvent>();
        session.OnEvent += events.Add;
        await session.PromptAsync("first", CancellationToken.None);

        var result = await session.CompactAsync();
        await session.PromptAsync("second", CancellationToken.None);

        Assert.Equal(OpenAIResponsesClient.CompactedFormat, result.Context.Format);
        Assert.Contains(events, e => e is AgentEvent.CompactionCompleted { Reason: CompactionReason.Manual });
        // Compaction covered the two messages so far: the first prompt and its reply.
        Assert.Equal(2, session.GetSessionState().Compaction!.CoveredMessageCount);
        Assert.Equal("second", LastText(session));
    }

    [Fact]
    public async Task Crossing_the_threshold_compacts_automatically()
    {
        var settings = ComponentSettings<AiSettings>.Current;
        // Enables automatic compaction at 50% of the context window.
        settings.AutoCompactionThresholdPercent = new() { IsEnabled = true, Value = 50 };
        try
        {
            // A 200-token window with no output reservation makes one prompt and reply cross the
            // threshold.
            using var session = Session(Model(servers.Plain, maxOutput: 0, window: 200, compaction: true));
            var events = new List<AgentEvent>();
            session.OnEvent += events.Add;

            await session.PromptAsync("fill the context", CancellationToken.None);

            Assert.Contains(events, e => e is AgentEvent.CompactionCompleted { Reason: CompactionReason.Threshold });
            Assert.NotNull(session.GetSessionState().Compaction);
        }
        finally
        {
            // Puts back the setting as disabled with value 80.
            settings.AutoCompactionThresholdPercent = new() { IsEnabled = false, Value = 80 };
        }
    }

    [Fact]
    public async Task Tokens_are_counted_by_the_input_tokens_endpoint()
    {
        var request = new OpenAIRequest
        {
            BaseUrl = OpenAIClient.ResolveRequestUrl(servers.Plain, OpenAIEndpointKind.Responses),
            Model = "stand-in",
            Messages = [Message.User("count these words")],
        };

        var count = await new OpenAIClient().CountTokensAsync(request, CancellationToken.None);

        Assert.True(count.InputTokens > 0);
        // The count comes from the server's endpoint, so it is not flagged as an estimate.
        Assert.False(count.IsEstimate);
    }

    [Fact]
    public async Task A_saved_session_is_listed_loaded_continued_and_deleted()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var store = new FileSessionStore(Path.Combine(directory, "sessions"));
        var model = Model(servers.Plain);
        string id;
        using (var session = new AgentSession(model, new SessionContext(directory), id: FileSessionStore.NewId()))
        {
            // A context item that implements ISessionSerializable is stored with the session
            // state.
            session.SessionContext.Items["test.item"] = new SavedItem { Value = "kept" };
            await session.PromptAsync("remember this", CancellationToken.None);
            store.Save(session.GetSessionState("a summary"));
            id = session.Id;
        }

        // The session is found as the latest for its working directory and is the only entry
        // listed there, with its summary.
        Assert.Equal(id, store.LoadLatest(directory).Id);
        Assert.Equal("a summary", Assert.Single(store.List(directory)).Summary);
        using (var resumed = AgentSession.FromState(store.Load(id), model))
        {
            Assert.Equal("kept", Assert.IsType<SavedItem>(resumed.SessionContext.Items["test.item"]).Value);
            await resumed.PromptAsync("and go on", CancellationToken.None);
            // Two prompts and two replies make four messages.
            Assert.Equal(4, resumed.Messages.Count);
            Assert.Equal("and go on", LastText(resumed));
        }
        store.Delete(id);
        Assert.Null(store.Load(id));
        // After deletion the id no longer loads and no session is listed.
        Assert.Empty(store.List());
    }

    public sealed class SavedItem : ISessionSerializable
    {
        public string Value { get; set; } = "";
    }
}
