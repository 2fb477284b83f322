namespace OpenTap.Ai.Models;

/// <summary>
/// Context for a single model iteration, including conversation controls.
/// </summary>
public sealed class IterationContext
{
    /// <summary>
    /// Session context for the current generation.
    /// </summary>
    public SessionContext Session { get; }

    /// <summary>
    /// Conversation messages for the current iteration.
    /// </summary>
    public IReadOnlyList<Message> Messages { get; }

    /// <summary>
    /// System prompt text collected from system messages.
    /// </summary>
    public string SystemPrompt { get; set; } = "";

    /// <summary>
    /// True when the request came through an MCP host.
    /// </summary>
    public bool IsMcpRequest { get; init; }

    /// <summary>
    /// Compacted context carried across agent loop iterations.
    /// Set by the agent loop after a successful compaction; <c>null</c> when compaction has not run.
    /// </summary>
    public CompactedContext? CompactedContext { get; internal set; }

    /// <summary>
    /// Skills available during the current turn.
    /// </summary>
    public IReadOnlyList<SkillInfo> Skills { get; }

    /// <summary>
    /// Initializes a context for a single iteration.
    /// </summary>
    public IterationContext(
        IReadOnlyList<Message> messages,
        IReadOnlyList<ResolvedTool> tools,
        SessionContext sessionContext,
        IReadOnlyList<IResourceProvider>? resourceProviders = null,
        IReadOnlyList<SkillInfo>? skills = null)
    {
        // The message list is kept by reference, not copied; changes the caller makes to the
        // underlying list show up in this iteration.
        Messages = messages;
        // Tools has a public setter, so this is only the starting set; the loop may replace it
        // during the iteration, for example after load_tools.
        Tools = tools;
        // Session is the only required argument; messages and tools are stored as passed, so a
        // null list here surfaces later as a null Messages or Tools.
        Session = sessionContext ?? throw new ArgumentNullException(nameof(sessionContext));
        // Missing resource providers become an empty list, so tool calls can enumerate
        // ResourceProviders without a null check.
        ResourceProviders = resourceProviders ?? Array.Empty<IResourceProvider>();
        // Likewise, missing skills become an empty list, meaning no skills this turn rather than
        // an unknown state.
        Skills = skills ?? Array.Empty<SkillInfo>();
    }

    /// <summary>
    /// Tools available to the model for this iteration.
    /// </summary>
    public IReadOnlyList<ResolvedTool> Tools { get; set; }

    /// <summary>
    /// Tool call buffer: name, id, arguments.
    /// </summary>
    public IReadOnlyList<(string Name, string Id, string Args)> ToolCalls { get; set; } = Array.Empty<(string, string, string)>();

    /// <summary>
    /// Resource providers available for tool calls.
    /// </summary>
    public IReadOnlyList<IResourceProvider> ResourceProviders { get; set; }

    /// <summary>
    /// Stop reason from the model response. Formats: <c>"end_turn"</c> (Anthropic),
    /// <c>"stop"</c> / <c>"tool_calls"</c> / <c>"length"</c> (OpenAI chat/responses),
    /// <c>"turn_failed"</c> (o11y responses with <c>finish_reasons: ["TOOL_USE", "OTHER"]</c> — mid-turn
    /// tool handoff, not a failure). Providers normalize their own wire values into these shapes.
    /// </summary>
    /// <remarks>
    /// <see cref="StopReason"/> is the wire-level stop signal (<c>end_turn</c> vs <c>max_tokens</c>);
    /// <see cref="ToolCallTruncated"/> is the parser's separate signal that a <c>tool_use</c> input buffer
    /// failed to complete (e.g. truncated mid-JSON). Either one is sufficient for <see cref="Truncated"/>.
    /// </remarks>
    public string StopReason { get; set; } = "end_turn";

    /// <summary>
    /// True when the model stopped because it hit the output-token cap rather than finishing its answer.
    /// </summary>
    public bool Truncated => ToolCallTruncated || StopReason is "max_tokens" or "length" or "incomplete";

    /// <summary>
    /// True when the parser saw an incomplete tool_use block and cannot invoke it.
    /// </summary>
    public bool ToolCallTruncated { get; internal set; }

    /// <summary>
    /// Set by the provider when the response was aborted via OnRequestStarted.
    /// </summary>
    public bool Cancelled { get; set; }


    /// <summary>
    /// Suspend the stream and return cleanly after all tool calls
    /// in this response are processed. The model's output so far is
    /// committed normally — the caller can resume with a new request.
    /// Used to let the main thread process a secondary request (e.g.
    /// feedback on tool progress) between iterations.
    /// </summary>
    public bool SuspendAfterTools { get; set; }

    /// <summary>
    /// Non-cached input tokens before any compaction.
    /// </summary>
    public int InputTokens { get; internal set; }

    /// <summary>
    /// Generated output tokens before any compaction.
    /// </summary>
    public int OutputTokens { get; internal set; }

    /// <summary>
    /// Cached input tokens read before any compaction.
    /// </summary>
    public int CacheReadTokens { get; internal set; }

    /// <summary>
    /// Cached input tokens written before any compaction.
    /// </summary>
    public int CacheCreationTokens { get; internal set; }

    /// <summary>
    /// Provider-reported cost of this request, measured before any compaction folded
    /// in its follow-up; <c>null</c> when the provider reported none or did not stream.
    /// </summary>
    public decimal? CostUsd { get; internal set; }

    /// <summary>
    /// How <see cref="CostUsd"/> arrived: <see cref="CostSource.Reported"/> by the
    /// provider, <see cref="CostSource.Estimated"/> by the provider through its own pricing table, or <see cref="CostSource.None"/>.
    /// </summary>
    public CostSource CostSource { get; internal set; }
}
