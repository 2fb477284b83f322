/*
 * Runs a tool-using chat agent over a message history: PromptAsync appends user input and drives
 * RunAgentLoopAsync, which on each pass gathers tools and skills into a fresh IterationContext,
 * runs the iteration middleware chain ending in RunIterationAsync to stream one model response,
 * then executes any requested tool calls through the tool middleware chain and appends their
 * results. The loop ends when the model stops calling tools, the token is cancelled, or a tool
 * batch asks to suspend the turn. Steering text queued from other threads under _steeringLock is
 * delivered as user messages at iteration boundaries, and _acceptSteering doubles as the busy flag
 * that keeps PromptAsync, CompactAsync and LoadHistory from overlapping. A compaction checkpoint
 * hides its covered leading messages from every request and is replaced by provider-built context.
 * GetSessionState and FromState save and rebuild the history, permissions, usage, cost, steering
 * queue and tool catalog state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using OpenTap;
using OpenTap.Ai.Models;
using OpenTap.Ai.Settings;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai;

public class AgentSession : IDisposable
{
    private static readonly TraceSource _log = Log.CreateSource("AI Session");
    /// <summary>
    /// Caps how many continuation user messages one RunAgentLoopAsync call may append for truncated
    /// responses; the counter is local to that call and never reset between iterations.
    /// </summary>
    internal const int MaxAutoContinuations = 3;
    /// <summary>
    /// Appended as a user message when a response was truncated and no tool call was cut off.
    /// </summary>
    internal const string ContinuePrompt =
        "Your previous response was cut off by the output token limit. Continue exactly where you left off, without repeating earlier content.";
    /// <summary>
    /// Shown as the error output of a discarded tool call, and used as the assistant text when a
    /// response produced nothing but that discarded call.
    /// </summary>
    internal const string IncompleteToolCallMessage =
        "A tool call ended without a complete JSON object for its arguments, so it was not executed.";
    /// <summary>
    /// Used instead of ContinuePrompt when the truncation hit a tool call's arguments.
    /// </summary>
    internal const string RetryToolCallPrompt =
        "Retry the tool call with valid JSON arguments.";
    /// <summary>
    /// Limits how many HTTP rejections following a tool batch are absorbed by rewriting the largest
    /// tool result; the count spans the whole prompt, not each batch.
    /// </summary>
    internal const int MaxToolResultErrorRetries = 3;
    /// <summary>
    /// Session-local permission rules; RememberApproval inserts new ones at the front,
    /// LoadPermissions appends, and ExecuteToolAsync places them after the global settings rules.
    /// </summary>
    private readonly List<ToolPermission> _toolPermissions = [];
    /// <summary>
    /// Guarded by _steeringLock. Set while PromptAsync or CompactAsync runs, so it also rejects a
    /// second concurrent operation; DeliverSteering(true) clears it at turn end so late TrySteer
    /// calls are refused instead of lost.
    /// </summary>
    private bool _acceptSteering;
    /// <summary>
    /// Set only during CompactAsync so TrySteer refuses input even though _acceptSteering is true;
    /// steering is never delivered during compaction.
    /// </summary>
    private bool _manualCompaction;

    private readonly IReadOnlyList<IResourceProvider> _resourceProviders;
    /// <summary>
    /// The tool list last sent to the model; the terminal tool step only runs a call whose name
    /// matches an entry here.
    /// </summary>
    private IReadOnlyList<ResolvedTool> _activeTools = [];
    /// <summary>
    /// Plugin instances created by Discover; the session owns them and disposes them in Dispose.
    /// </summary>
    private readonly IReadOnlyList<ITapPlugin> _pluginInstances;
    /// <summary>
    /// Full history, including messages hidden by a compaction checkpoint; ContextMessages derives
    /// what is actually sent.
    /// </summary>
    private readonly List<Message> _messages = [];
    private readonly object _steeringLock = new();
    private readonly List<string> _pendingSteering = [];
    internal IReadOnlyList<ISkillProvider> SkillProviders { get; set; } = [];
    internal IReadOnlyList<IToolProvider> ToolProviders { get; set; } = [];
    internal IReadOnlyList<IToolMiddleware> ToolMiddleware { get; set; } = [];
    internal IReadOnlyList<IIterationMiddleware> IterationMiddleware { get; set; } = [];
    /// <summary>
    /// Mirrors _activeTools after each RunIterationAsync.
    /// </summary>
    internal IReadOnlyList<ResolvedTool> Tools { get; set; } = [];
    private bool disposed;
    /// <summary>
    /// Returned by Usage when there is no CurrentIteration: loaded from saved state, reset after
    /// compaction, and set to the post-compaction token count.
    /// </summary>
    private TokenUsageSnapshot _restoredUsage = new();
    private SessionCost _cost = new();

    public IReadOnlyList<string> PendingSteeringMessages
    {
        // Returns a copy taken under the lock so callers can enumerate it while other threads
        // steer.
        get { lock (_steeringLock) return [.. _pendingSteering]; }
    }

    /// <summary>
    /// Queues text for delivery at the next iteration boundary. Returns false when no prompt is
    /// running, after the turn closed via DeliverSteering(true), or during manual compaction. The
    /// event is raised outside the lock.
    /// </summary>
    public bool TrySteer(string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        lock (_steeringLock)
        {
            if (!_acceptSteering || _manualCompaction) return false;
            _pendingSteering.Add(text);
        }
        OnEvent?.Invoke(new AgentEvent.SteeringChanged());
        return true;
    }

    /// <summary>
    /// Removes only the most recently queued message; returns false when the queue is empty.
    /// </summary>
    public bool TryCancelSteering()
    {
        lock (_steeringLock)
        {
            if (_pendingSteering.Count == 0) return false;
            _pendingSteering.RemoveAt(_pendingSteering.Count - 1);
        }
        OnEvent?.Invoke(new AgentEvent.SteeringChanged());
        return true;
    }

    /// <summary>
    /// Drains the whole queue and appends each entry as a user message, returning whether anything
    /// was delivered. With completeIfEmpty, an empty queue clears _acceptSteering inside the same
    /// lock, so a racing TrySteer either lands in this drain or is refused.
    /// </summary>
    private bool DeliverSteering(bool completeIfEmpty = false)
    {
        string[] steering;
        lock (_steeringLock)
        {
            steering = [.. _pendingSteering];
            _pendingSteering.Clear();
            if (completeIfEmpty && steering.Length == 0) _acceptSteering = false;
        }
        foreach (var message in steering)
        {
            _messages.Add(Message.User(message));
            OnEvent?.Invoke(new AgentEvent.SteeringDelivered(message));
        }
        // SteeringChanged fires once per drained batch, after the per-message SteeringDelivered
        // events.
        if (steering.Length > 0) OnEvent?.Invoke(new AgentEvent.SteeringChanged());
        return steering.Length > 0;
    }
    public string Id { get; }
    public DateTimeOffset Created => SessionContext.Created;
    public string WorkingDirectory => SessionContext.WorkingDirectory;
    public ModelInfo Model { get; set; }
    public string DefaultSystemPrompt { get; set; }

    /// <summary>Fires during <see cref="PromptAsync" /> to surface progress and tool outputs.</summary>
    public event Action<AgentEvent> OnEvent;

    /// <summary>Requests interactive authorization for a tool which is not covered by a remembered permission rule.</summary>
    public Func<ResolvedTool, ToolPermissionRequest, ToolCallContext, CancellationToken, Task<ToolApproval>>
        ApproveToolAsync { get; set; }

    /// <summary>Conversation so far: user messages, assistant messages, and tool results.</summary>
    public IReadOnlyList<Message> Messages => _messages;

    /// <summary>Context of the last completed iteration: token usage, tool calls, stop reason.</summary>
    public IterationContext CurrentIteration { get; private set; }

    /// <summary>True when the last model-requested tool batch has already executed and awaits continuation.</summary>
    public bool IsTurnSuspended { get; private set; }

    /// <summary>Cumulative session cost, including provider self-reported costs and calculated compaction costs.</summary>
    public SessionCost Cost => _cost;

    /// <summary>Cumulative usage of the session including all iterations.</summary>
    public TokenUsageSnapshot Usage
    {
        // Copies the counters of the latest iteration rather than summing over iterations, and
        // falls back to _restoredUsage when no iteration exists, for example right after FromState
        // or a manual compaction.
        get
        {
            // Read once so a concurrent reassignment of CurrentIteration cannot mix fields of two
            // iterations.
            var current = CurrentIteration;
            return current == null ? _restoredUsage : new()
            {
                InputTokens = current.InputTokens,
                OutputTokens = current.OutputTokens,
                CacheReadTokens = current.CacheReadTokens,
                CacheCreationTokens = current.CacheCreationTokens,
                CostUsd = current.CostUsd,
                CostSource = current.CostSource,
            };
        }
    }

    public SessionContext SessionContext { get; }

    /// <summary>
    /// Replaces the whole history with its sanitized form, refusing while a prompt or compaction is
    /// running.
    /// </summary>
    public void LoadHistory(IEnumerable<Message> messages)
    {
        lock (_steeringLock)
        {
            if (_acceptSteering)
                throw new InvalidOperationException("Cannot replace history during a session operation.");
            var sanitizedMessages = SanitizeHistory(messages);
            // The checkpoint's CoveredMessageCount refers to the old list, so it is dropped;
            // FromState reinstalls it only after checking it still fits.
            Compaction = null;
            _messages.Clear();
            _messages.AddRange(sanitizedMessages);
            Log.Debug(_log, $"Session '{Id}' loaded {sanitizedMessages.Count} history messages.");
        }
    }

    /// <summary>
    /// Snapshot for persistence: ephemeral messages are excluded and only context items
    /// implementing ISessionSerializable are kept. Throws if Model is null.
    /// </summary>
    public SessionState GetSessionState(string summary = "")
    {
        var model = Model;
        return new()
        {
            Id = Id,
            Created = Created,
            Updated = DateTimeOffset.UtcNow,
            WorkingDirectory = WorkingDirectory,
            Provider = model.Provider.Name,
            Model = model.Id,
            ReasoningEffort = model.ReasoningEffort,
            ContextWindow = model.ContextWindow,
            Usage = Usage,
            Cost = Cost,
            IsTurnSuspended = IsTurnSuspended,
            Compaction = Compaction,
            Messages = _messages.Where(message => !message.IsEphemeral).ToList(),
            PendingSteeringMessages = PendingSteeringMessages,
            Summary = summary,
            Permissions = [.. _toolPermissions],
            ToolCatalog = SessionContext.ToolCatalog.GetState(),
            ContextItems = SessionContext.Items.Where(static item => item.Value is ISessionSerializable)
                .ToDictionary(static kv => kv.Key, static kv => kv.Value, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Rebuilds a session from saved state on a new SessionContext. The history is sanitized on
    /// load, so the saved checkpoint is kept only if it still fits: a checkpoint covering 12
    /// messages is dropped when sanitizing left 10. On any failure both the session and the context
    /// created here are disposed and the exception is rethrown.
    /// </summary>
    public static AgentSession FromState(
        SessionState state,
        ModelInfo model,
        string defaultSystemPrompt = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var context = new SessionContext(state.WorkingDirectory) { Created = state.Created };
        AgentSession session = null;
        try
        {
            foreach (var item in state.ContextItems)
                context.Items[item.Key] = item.Value;
            session = new(model, context, defaultSystemPrompt, state.Id);
            session.LoadHistory(state.Messages);
            var compaction = state.Compaction;
            if (compaction is not null && compaction.CoveredMessageCount > 0 &&
                compaction.CoveredMessageCount <= session._messages.Count)
                session.Compaction = compaction;
            // Restored straight into the queue without events or the busy check; the first
            // iteration of the next prompt delivers them.
            session._pendingSteering.AddRange(state.PendingSteeringMessages);
            session.IsTurnSuspended = state.IsTurnSuspended;
            // Becomes the Usage value until the first iteration sets CurrentIteration.
            session._restoredUsage = state.Usage;
            session._cost = state.Cost ?? new();
            session.LoadPermissions(state.Permissions);
            session.SessionContext.ToolCatalog.RestoreState(state.ToolCatalog);
            return session;
        }
        catch
        {
            // Dispose detaches the session; the context is disposed separately because this method
            // created it.
            session?.Dispose();
            context.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Appends rules after the existing ones without removing duplicates.
    /// </summary>
    public void LoadPermissions(IEnumerable<ToolPermission> permissions)
    {
        _toolPermissions.AddRange(permissions);
    }

    /// <summary>
    /// Drops ephemeral messages and reasoning blocks, then trims the tail of the history. Only
    /// trailing messages are examined, so an unanswered tool use earlier in the history stays.
    /// </summary>
    internal static IReadOnlyList<Message> SanitizeHistory(IEnumerable<Message> messages)
    {
        var sanitized = new List<Message>();
        foreach (var message in messages.Where(static message => !message.IsEphemeral))
        {
            // Reasoning blocks lose their signatures on save/load and would be
            // rejected by strict providers (e.g. Anthropic). They are transient.
            var content = message.Content.Where(static c => c is not ContentBlock.Reasoning).ToList();
            sanitized.Add(message with { Content = content });
        }

        // A tool call saved without its result (the app closed or the turn was
        // cancelled mid-batch) is an error on providers like Anthropic, so drop
        // the messages which would replay it.
        var answeredToolUseIds = sanitized
            .SelectMany(m => m.Content)
            .OfType<ContentBlock.ToolResult>()
            .Select(r => r.ToolUseId)
            .ToHashSet();
        // Example: [user, assistant(use A), user(result A), assistant(use B)] loses the last
        // message because B is unanswered, then stops at the non-empty result message. Empty
        // messages of any role are also trimmed from the end.
        while (sanitized.Count > 0)
        {
            var last = sanitized[^1];
            if (last.Role == MessageRole.Assistant)
            {
                if (last.Content.Count == 0 ||
                    last.Content.OfType<ContentBlock.ToolUse>().Any(u => !answeredToolUseIds.Contains(u.Id)))
                {
                    sanitized.RemoveAt(sanitized.Count - 1);
                    continue;
                }
            }
            else if (last.Content.Count == 0)
            {
                sanitized.RemoveAt(sanitized.Count - 1);
                continue;
            }
            break;
        }
        return sanitized;
    }

    /// <summary>
    /// Attaches to the context first, then creates plugins. The shared dictionary gives a type
    /// implementing several plugin interfaces a single instance. If discovery throws, created
    /// plugins are disposed, their own errors ignored, and the session detaches before rethrowing.
    /// </summary>
    public AgentSession(ModelInfo model, SessionContext sessionContext, string defaultSystemPrompt = null, string id = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(sessionContext);
        Model = model;
        SessionContext = sessionContext;
        SessionContext.Attach(this);

        // Null defaults become empty strings so the system prompt concatenation and log messages
        // never see null.
        DefaultSystemPrompt = defaultSystemPrompt ?? "";
        Id = id ?? "";

        var pluginInstances = new Dictionary<ITypeData, ITapPlugin>();
        try
        {
            _resourceProviders = Discover<IResourceProvider>(pluginInstances);
            SkillProviders = Discover<ISkillProvider>(pluginInstances);
            ToolProviders = Discover<IToolProvider>(pluginInstances);
            // Sorted by Order, then ordinal full type name, so equal Order values still give a
            // stable chain.
            ToolMiddleware = Discover<IToolMiddleware>(pluginInstances)
                .OrderBy(m => m.Order).ThenBy(m => m.GetType().FullName, StringComparer.Ordinal).ToList();
            IterationMiddleware = Discover<IIterationMiddleware>(pluginInstances)
                .OrderBy(m => m.Order).ThenBy(m => m.GetType().FullName, StringComparer.Ordinal).ToList();
            _pluginInstances = pluginInstances.Values.ToList();
            Log.Debug(_log, $"Created session '{Id}' for {Model.Provider.Name}/{Model.Id}.");
        }
        catch
        {
            foreach (var plugin in pluginInstances.Values.OfType<IDisposable>())
            {
                try
                {
                    plugin.Dispose();
                }
                catch { }
            }

            SessionContext.Detach(this);
            throw;
        }
    }

    public Task<IterationContext> PromptAsync(string userInput, CancellationToken ct) =>
        PromptAsync([Message.User(userInput)], ct);

    public Task<IterationContext> PromptAsync(Message message, CancellationToken ct) =>
        PromptAsync([message], ct);

    /// <summary>
    /// An empty list is allowed only to resume a suspended turn, where the already appended tool
    /// results are sent as is. Returns CurrentIteration, which is the previous iteration's context
    /// if cancellation arrived before the loop began.
    /// </summary>
    public async Task<IterationContext> PromptAsync(IReadOnlyList<Message> messages, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (messages.Count == 0 && !IsTurnSuspended)
            throw new ArgumentException("At least one prompt message is required unless the turn is suspended.", nameof(messages));
        // Check and set happen under one lock so two concurrent prompts cannot both start.
        lock (_steeringLock)
        {
            if (_acceptSteering)
                throw new InvalidOperationException("A prompt is already running. Use TrySteer to queue input.");
            _acceptSteering = true;
        }

        Log.Debug(_log, $"Session '{Id}' prompt started ({messages.Count} messages, {_messages.Count} prior messages).");
        var stopwatch = Stopwatch.StartNew();
        // New input ends a suspension; with an empty list the flag is cleared later by
        // RunAgentLoopAsync.
        if (messages.Count > 0) IsTurnSuspended = false;
        _messages.AddRange(messages);
        try
        {
            await RunAgentLoopAsync(ct);
            Log.Debug(_log, $"Session '{Id}' prompt finished in {stopwatch.Elapsed.TotalSeconds:0.000} s with stop reason '{CurrentIteration?.StopReason}'.");
            return CurrentIteration;
        }
        catch (Exception ex)
        {
            Log.Error(_log, $"Session '{Id}' prompt failed after {stopwatch.Elapsed.TotalSeconds:0.000} s: {ex.GetType().Name}: {ex.Message}");
            Log.Debug(_log, ex);
            throw;
        }
        finally
        {
            // Ephemeral messages live only for this prompt and are removed even on failure; the
            // busy flag is released first.
            lock (_steeringLock) _acceptSteering = false;
            _messages.RemoveAll(static message => message.IsEphemeral);
        }
    }

    /// <summary>
    /// Each pass delivers steering, rebuilds tools and skills, runs one model iteration, then
    /// either finishes the turn or runs the requested tools and loops.
    /// </summary>
    private async Task RunAgentLoopAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            Log.Debug(_log, $"Session '{Id}' prompt was cancelled before the agent loop started.");
            OnEvent?.Invoke(new AgentEvent.Cancelled());
            return;
        }

        // The suspension is cleared here too, which covers resuming with an empty prompt list.
        IsTurnSuspended = false;
        int iteration = 0;
        int autoContinuations = 0;
        int toolResultErrorRetries = 0;
        // Index of the tool-results message appended by the previous pass; it is cleared after any
        // model call returns, so the HTTP retry below only rewrites results the model has just
        // rejected.
        int? pendingToolResultsIndex = null;
        while (!ct.IsCancellationRequested)
        {
            // Steering is delivered before discovery so queued input is part of this iteration's
            // context.
            DeliverSteering();
            // A context without tools or skills, used only so tool providers can decide which
            // tools to activate; the active tools are then attached for the skill providers.
            var discoveryContext = new IterationContext(
                ContextMessages, [], SessionContext, _resourceProviders, null)
            {
                CompactedContext = ActiveCompaction?.Context
            };
            await SessionContext.ToolCatalog.GatherAsync(ToolProviders, discoveryContext, ct);
            var tools = SessionContext.ToolCatalog.ActiveTools;
            discoveryContext.Tools = tools;
            var skills = GatherSkills(discoveryContext);
            var context = new IterationContext(ContextMessages, tools, SessionContext, _resourceProviders, skills)
            {
                CompactedContext = ActiveCompaction?.Context
            };
            // Set before the pipeline runs so tool execution, Usage and auto-compaction all read
            // this iteration.
            CurrentIteration = context;

            Log.Debug(_log, $"Session '{Id}' iteration {++iteration} started with {_messages.Count} messages and {context.Tools.Count} candidate tools.");

            // Only skills are added here; the tool section is appended in RunIterationAsync after
            // overrides are resolved.
            context.SystemPrompt = DefaultSystemPrompt + FormatSkillsForPrompt(skills);

            var model = Model;
            // Rebuilt on every pass, so middleware changes between passes take effect.
            var pipeline = BuildIterationPipeline();
            try
            {
                await pipeline(context, ct);
            }
            catch (HttpRequestException ex) when (
                ex.StatusCode is not null &&
                toolResultErrorRetries < MaxToolResultErrorRetries &&
                pendingToolResultsIndex is { } toolResultsIndex &&
                toolResultsIndex >= (ActiveCompaction?.CoveredMessageCount ?? 0) &&
                ReplaceLargestToolResultWithError(toolResultsIndex, ex.Message))
            {
                Log.Warning(_log, $"Model rejected tool result ({toolResultErrorRetries + 1}/{MaxToolResultErrorRetries}): {ex.Message}");
                toolResultErrorRetries++;
                // Loops with the same history except the rewritten result; the fourth rejection
                // propagates to the caller.
                continue;
            }
            pendingToolResultsIndex = null;
            // Copied so later changes to the context's list cannot affect this batch.
            var toolCalls = new List<(string Id, string Name, string ArgumentsJson)>(context.ToolCalls);

            // Tool uses streamed before cancellation are already in the assistant message, so each
            // gets a cancelled result to keep the history answerable on replay.
            if (context.Cancelled)
            {
                if (toolCalls.Count == 0) break;

                var errorResults = toolCalls
                    .Select(tc => new ContentBlock.ToolResult(tc.Id, [new ContentBlock.Text("Cancelled by user")], true))
                    .ToList();
                _messages.Add(Message.ToolResults(errorResults));
                break;
            }

            // No tool calls: the loop compacts if needed, then prefers new steering, then
            // auto-continuation of a truncated reply, and only then completes the turn.
            if (toolCalls.Count == 0)
            {
                await AutoCompactAsync(model, ct);
                if (context.Cancelled) break;
                // Steering that arrived while the response streamed starts another pass instead of
                // ending the turn.
                if (DeliverSteering()) continue;
                if (context.Truncated && autoContinuations < MaxAutoContinuations)
                {
                    autoContinuations++;
                    // A response truncated three times in one prompt is accepted as final on the
                    // next truncation.
                    var continuation = context.ToolCallTruncated
                        ? RetryToolCallPrompt
                        : ContinuePrompt;
                    var reason = context.ToolCallTruncated
                        ? "contained an incomplete tool call"
                        : "was truncated by the output token limit";
                    Log.Info(_log, $"Session '{Id}' iteration {iteration} {reason} (stop='{context.StopReason}'); auto-continuing ({autoContinuations}/{MaxAutoContinuations}).");
                    _messages.Add(Message.User(continuation));
                    continue;
                }
                // Final drain with completeIfEmpty, so input racing the end of the turn either
                // starts another pass or is refused by TrySteer.
                if (DeliverSteering(true)) continue;
                Log.Debug(_log, $"Session '{Id}' iteration {iteration} completed without tool calls.");
                OnEvent?.Invoke(new AgentEvent.TurnComplete());
                break;
            }

            Log.Debug(_log, $"Session '{Id}' iteration {iteration} requested {toolCalls.Count} tool call(s).");
            // Runs sequentially and returns one result per call, in call order.
            var toolResults = await ExecuteToolCallsAsync(toolCalls, ct);
            _messages.Add(Message.ToolResults(toolResults));
            // Lets the retry filter locate this message if the next model call rejects it.
            pendingToolResultsIndex = _messages.Count - 1;
            // Cancellation during tool execution is recorded so the loop stops after the results
            // are stored.
            context.Cancelled = ct.IsCancellationRequested;
            // Auto-compaction after a tool batch runs only when the turn continues.
            if (!context.SuspendAfterTools) await AutoCompactAsync(model, ct);
            if (context.Cancelled) break;
            if (context.SuspendAfterTools)
            {
                // Returns without TurnComplete or Cancelled events; the caller resumes with
                // PromptAsync and an empty list.
                IsTurnSuspended = true;
                return;
            }
        }

        // Raised once after the loop for any cancellation detected by a pass, including one found
        // by auto-compaction.
        if (CurrentIteration?.Cancelled == true)
        {
            Log.Info(_log, $"Session '{Id}' prompt cancelled.");
            OnEvent?.Invoke(new AgentEvent.Cancelled());
        }
    }

    /// <summary>
    /// Picks the tool result with the most payload, counting text characters plus base64 length of
    /// files and images, others zero: with a 10-character text result and a 40,000-character image
    /// result, the image result is replaced. Context-limit errors become fixed guidance text; other
    /// errors are passed on after "Error: ". Returns false when the message has no tool results.
    /// </summary>
    private bool ReplaceLargestToolResultWithError(int messageIndex, string error)
    {
        var message = _messages[messageIndex];
        var largest = message.Content.OfType<ContentBlock.ToolResult>()
            .MaxBy(result => result.Content.Sum(static block => block switch
            {
                ContentBlock.Text text => (long)text.Value.Length,
                ContentBlock.File file => (long)file.Base64Data.Length,
                ContentBlock.Image image => (long)image.Base64Data.Length,
                _ => 0L,
            }));
        if (largest is null) return false;
        var replacement = new ContentBlock.ToolResult(
            largest.ToolUseId,
            [new ContentBlock.Text(error.Contains("prompt is too long", StringComparison.OrdinalIgnoreCase) ||
                                  error.Contains("context_length_exceeded", StringComparison.OrdinalIgnoreCase) ||
                                  error.Contains("maximum context length", StringComparison.OrdinalIgnoreCase)
                ? "Error: This tool result exceeded the model's context limit and was removed from the conversation. Use a smaller result. For PDFs, split the document into a smaller PDF or extract only the relevant text; read offset/limit do not select PDF pages. Do not retry the same full document."
                : "Error: " + error)],
            true);
        // Blocks are matched by reference, so only the chosen block is replaced even if another
        // block compares equal by value.
        _messages[messageIndex] = message with
        {
            Content = message.Content
                .Select(block => !ReferenceEquals(block, largest) ? block : replacement)
                .ToList()
        };
        return true;
    }

    /// <summary>
    /// Calls run one at a time in model order. Once cancellation is requested, the rest receive
    /// cancelled results without running and without ToolOutput events, so every tool use still
    /// gets exactly one result.
    /// </summary>
    private async Task<List<ContentBlock.ToolResult>> ExecuteToolCallsAsync(List<(string Id, string Name, string ArgumentsJson)> toolCalls, CancellationToken ct)
    {
        var results = new List<ContentBlock.ToolResult>();

        foreach (var tc in toolCalls)
        {
            if (ct.IsCancellationRequested)
            {
                results.Add(new ContentBlock.ToolResult(tc.Id, [new ContentBlock.Text("Cancelled by user")], true));
                continue;
            }

            var (content, isError) = await ExecuteToolAsync(tc.Name, tc.ArgumentsJson, tc.Id, ct);
            results.Add(new ContentBlock.ToolResult(tc.Id, content, isError));
            OnEvent?.Invoke(new AgentEvent.ToolOutput(tc.Id, tc.Name, content, isError));
        }

        return results;
    }

    /// <summary>
    /// Invalid JSON arguments return an error before any middleware runs. Global settings rules
    /// come before session rules in the permission list. Cancellation of this token becomes a
    /// cancelled result and other exceptions become error text, so this method returns the failure
    /// as a result rather than throwing.
    /// </summary>
    private async Task<(IReadOnlyList<ContentBlock> Content, bool IsError)> ExecuteToolAsync(string toolName, string argsJson, string toolCallId, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        JsonElement args;
        try
        {
            args = JsonDocument.Parse(argsJson).RootElement;
        }
        catch (JsonException ex)
        {
            Log.Warning(_log, $"Tool '{toolName}' ({toolCallId}) received invalid JSON arguments: {ex.Message}");
            return ([new ContentBlock.Text("Error: Invalid tool arguments: " + ex.Message)], true);
        }

        var permissions = ComponentSettings<AiSettings>.Current.GetToolPermissions().Concat(_toolPermissions);

        var context = new ToolCallContext(CurrentIteration, toolCallId, toolName, args, permissions)
        {
            ReportOutput = text => OnEvent?.Invoke(new AgentEvent.ToolOutputDelta(toolCallId, toolName, text)),
            ReportExecutionStarted = () => OnEvent?.Invoke(new AgentEvent.ToolExecutionStarted(toolCallId, toolName))
        };
        // Usage is recorded before middleware runs, so denied or failed calls count too.
        SessionContext.ToolCatalog.RecordUsage(toolName);
        var pipeline = BuildToolPipeline();
        try
        {
            await pipeline(context, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Debug(_log, stopwatch, $"Tool '{toolName}' ({toolCallId}) cancelled by user.");
            return ([new ContentBlock.Text("Cancelled by user")], true);
        }
        catch (Exception ex)
        {
            Log.Warning(_log, stopwatch, $"Tool '{toolName}' ({toolCallId}) failed: {ex.GetType().Name}: {ex.Message}");
            Log.Debug(_log, ex);
            return ([new ContentBlock.Text("Error: " + ex.Message)], true);
        }

        // A null Result means neither middleware nor an active tool handled the name, which is
        // reported as an unknown tool.
        var content = context.Result ?? [new ContentBlock.Text("Error: Unknown tool '" + toolName + "'")];
        var isError = context.IsError || context.Result is null;
        // Skipped when the terminal step already logged the exception, avoiding a duplicate entry.
        if (isError && !context.ErrorLogged)
        {
            var errorText = FormatToolErrorForLog(content.OfType<ContentBlock.Text>().Select(block => block.Value));
            Log.Info(_log, stopwatch, $"Tool '{toolName}' ({toolCallId}) failed: {(errorText.Length == 0 ? "No error text returned." : errorText)}");
        }

        Log.Debug(_log, stopwatch, $"Tool '{toolName}' ({toolCallId}) finished ({(isError ? "error" : "success")}, {content.Count} result blocks).");
        return (content, isError);
    }

    /// <summary>
    /// Names are compared case-insensitively and the first provider to list a name wins; a provider
    /// that throws is skipped with a warning and skills it listed before throwing are kept. The
    /// result is sorted by name.
    /// </summary>
    private IReadOnlyList<SkillInfo> GatherSkills(IterationContext context)
    {
        var skills = new Dictionary<string, SkillInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in SkillProviders)
        {
            try
            {
                foreach (var skill in provider.GetSkills(context))
                    skills.TryAdd(skill.Name, skill);
            }
            catch (Exception ex)
            {
                Log.Warning(_log, $"Skill provider '{provider.GetType().Name}' failed to list skills: {ex.Message}; skipping.");
                Log.Debug(_log, ex);
            }
        }
        return skills.Values.OrderBy(static skill => skill.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Lists only tools marked AdvertiseAlways, keeping the first tool of each name by ordinal
    /// comparison; returns an empty string when none qualify so no section is added.
    /// </summary>
    internal static string FormatToolsForPrompt(IReadOnlyList<ResolvedTool> tools)
    {
        var advertised = tools.DistinctBy(static tool => tool.Name, StringComparer.Ordinal)
            .Where(static tool => tool.AdvertiseAlways).ToList();
        if (advertised.Count == 0) return string.Empty;
        var builder = new StringBuilder("\n\n## Available tools\n\n");
        builder.Append("The tools below are always available. Discover additional tools by reading relevant skills with `read`, then use `load_tools` to make the required tools available if they are not already loaded.\n\n");
        builder.Append("Prefer specific tools over shell commands (e.g. `read` instead of `cat`, `write`/`edit` for file changes). Check relevant skills for tools before falling back to the shell.\n\n");
        foreach (var tool in advertised)
        {
            builder.Append($"- name: {SingleLine(tool.Name)}\n");
            if (!string.IsNullOrWhiteSpace(tool.Definition.Description)) builder.Append($"  description: {SingleLine(tool.Definition.Description)}\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns an empty string for no skills; otherwise each skill's name, description and location
    /// are flattened to single lines so a newline in metadata cannot break the list.
    /// </summary>
    internal static string FormatSkillsForPrompt(IReadOnlyList<SkillInfo> skills)
    {
        if (skills.Count == 0) return string.Empty;

        var builder = new StringBuilder();
        builder.Append("\n\n## Available skills\n\n");
        builder.Append("Use `read` to load a skill when its description matches the task.\n");
        builder.Append("Pass the listed location to `read` as provided. Relative file paths are relative to the working directory. Resolve relative references within a skill against its location, preserving any URI scheme, unless the skill specifies otherwise.\n");

        foreach (var skill in skills)
        {
            builder.Append("\n- name: ").Append(SingleLine(skill.Name));
            builder.Append("\n  description: ").Append(SingleLine(skill.Description));
            builder.Append("\n  location: ").Append(SingleLine(skill.Location));
            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Splits every text into lines, trims them, drops blanks and joins with " | ", then strips one
    /// leading "Error:". Example: ["Error: bad\n  path "] gives "bad | path".
    /// </summary>
    internal static string FormatToolErrorForLog(IEnumerable<string> texts)
    {
        var text = string.Join(" | ", texts
            .SelectMany(text => text.Split('\n'))
            .Select(part => part.Trim())
            .Where(part => part.Length > 0));
        if (text.StartsWith("Error:", StringComparison.Ordinal))
            text = text["Error:".Length..].TrimStart();
        return text;
    }

    private static string SingleLine(string value) => value.Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Wraps from the last middleware to the first, so IterationMiddleware[0] runs outermost and
    /// the terminal step runs last. CompactAsync supplies its own terminal; any middleware can skip
    /// the rest by not calling next.
    /// </summary>
    private IterationDelegate BuildIterationPipeline(IterationDelegate terminal = null)
    {
        var invoke = terminal ?? RunIterationAsync;
        for (int i = IterationMiddleware.Count - 1; i >= 0; i--)
        {
            // Captured per loop pass; capturing invoke directly would make each closure call the
            // final reassigned delegate, that is itself.
            var next = invoke;
            var current = IterationMiddleware[i];
            invoke = (ctx, ct) => current.InvokeAsync(ctx, next, ct);
        }
        return invoke;
    }

    /// <summary>
    /// Resolves tool overrides, caps the list at 100, publishes it as the active set and appends
    /// the tool section to the prompt, then streams one response and appends the assistant message
    /// to the history. Writes ToolCalls, StopReason, Cancelled and ToolCallTruncated for
    /// RunAgentLoopAsync to read.
    /// </summary>
    private async Task RunIterationAsync(IterationContext ctx, CancellationToken ct)
    {
        // Bound the schema burden on providers with per-request tool limits.
        var tools = SessionContext.ToolCatalog.ResolveOverrides(ctx.Tools).Take(100).ToList();
        _activeTools = tools;
        Tools = tools;
        ctx.Tools = tools;
        ctx.SystemPrompt += FormatToolsForPrompt(tools);

        var toolDefinitions = tools.Select(t => t.Definition).ToList();

        // InputTokens is not reset here; Usage events below only overwrite fields with positive
        // values.
        ctx.OutputTokens = 0;
        ctx.CacheReadTokens = 0;
        ctx.CacheCreationTokens = 0;
        ctx.CostUsd = null;
        ctx.CostSource = CostSource.None;
        // _cost is recomputed from this snapshot on every Usage event rather than from the running
        // total.
        var costBeforeRequest = _cost;

        var textBuilder = new StringBuilder();
        var reasoningBuilder = new StringBuilder();
        var toolCalls = new List<(string Id, string Name, string ArgumentsJson)>();
        // Used when the stream ends without a Done event.
        var stopReason = "end_turn";
        var cancelled = false;
        var toolCallTruncated = false;

        var model = Model;
        var request = CreateModelRequest(ctx.SystemPrompt, toolDefinitions);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Every file attachment in the request is checked before streaming; an unsupported
            // type throws NotSupportedException, which is not caught here and ends the prompt.
            foreach (var file in request.Messages.SelectMany(static message => ContentBlock.EnumerateFiles(message.Content)))
                if (!model.SupportsFileInput(file.MediaType))
                    throw new NotSupportedException($"This conversation contains a file attachment of type '{file.MediaType}', but the selected model/provider does not support that file type. Select a compatible provider and model, or start a new session using extracted text.");
            await foreach (var evt in model.Provider.StreamResponseAsync(request, ct))
            {
                switch (evt)
                {
                    case StreamEvent.TextDelta { Text: var text }:
                        textBuilder.Append(text);
                        OnEvent?.Invoke(new AgentEvent.AssistantText(text));
                        break;
                    case StreamEvent.ReasoningDelta { Text: var text }:
                        reasoningBuilder.Append(text);
                        OnEvent?.Invoke(new AgentEvent.AssistantReasoning(text));
                        break;
                    case StreamEvent.ToolCallStart { Id: var id, Name: var name }:
                        OnEvent?.Invoke(new AgentEvent.ToolCallBegin(id, name));
                        break;
                    case StreamEvent.ToolCallEnd { Id: var id, Name: var name, ArgumentsJson: var args }:
                        _log.Debug($"Tool request '{name}' ({id}) with arguments: {args}");
                        OnEvent?.Invoke(new AgentEvent.ToolCallEnd(id, name, args));
                        // A call whose arguments are not a complete JSON object is dropped and
                        // never becomes a ToolUse block, so it needs no tool result; only the flag
                        // and an error output event remain.
                        if (IsCompleteArgumentObject(args))
                        {
                            toolCalls.Add((id, name, args));
                        }
                        else
                        {
                            toolCallTruncated = true;
                            Log.Warning(_log, $"Discarded tool call '{name}' ({id}): its arguments are not a complete JSON object.");
                            OnEvent?.Invoke(new AgentEvent.ToolOutput(id, name, [new ContentBlock.Text("Error: " + IncompleteToolCallMessage)], true));
                        }
                        break;
                    // Only positive counts overwrite, so a provider that reports input early and
                    // output later ends up with both.
                    case StreamEvent.Usage { InputTokens: var i, OutputTokens: var o, CacheReadTokens: var cr, CacheCreationTokens: var cc, CostUsd: var usd, CostSource: var source }:
                        if (i > 0) ctx.InputTokens = i;
                        if (o > 0) ctx.OutputTokens = o;
                        if (cr > 0) ctx.CacheReadTokens = cr;
                        if (cc > 0) ctx.CacheCreationTokens = cc;
                        // A cost is kept only when the event names its source; otherwise earlier
                        // cost values stay.
                        if (source != CostSource.None)
                        {
                            ctx.CostUsd = usd;
                            ctx.CostSource = source;
                        }
                        _cost = costBeforeRequest.Add(ctx.CostUsd, ctx.CostSource);
                        // Each Usage event publishes the refreshed snapshot along with the session
                        // cost.
                        OnEvent?.Invoke(CreateTokenUsageEvent(Usage));
                        break;
                    case StreamEvent.Done { StopReason: var sr }:
                        stopReason = sr;
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            Log.Debug(_log, $"Model call to {model.Provider.Name}/{model.Id} was cancelled after {stopwatch.Elapsed.TotalSeconds:0.000} s.");
        }
        Log.Debug(_log, stopwatch, $"Model call to {model.Provider.Name}/{model.Id} finished: stop='{stopReason}', input={ctx.InputTokens}, output={ctx.OutputTokens}, cache-read={ctx.CacheReadTokens}, cache-created={ctx.CacheCreationTokens}, cost={(ctx.CostUsd is { } cost ? $"{cost:0.######} USD ({ctx.CostSource})" : "unknown")}, text={textBuilder.Length} chars, reasoning={reasoningBuilder.Length} chars, tool-calls={toolCalls.Count}.");

        // Build assistant message from accumulated content
        var assistantContent = new List<ContentBlock>();
        // Blocks are ordered reasoning, text, then tool uses.
        if (reasoningBuilder.Length > 0)
            assistantContent.Add(new ContentBlock.Reasoning(reasoningBuilder.ToString()));
        if (textBuilder.Length > 0)
            assistantContent.Add(new ContentBlock.Text(textBuilder.ToString()));
        foreach (var tc in toolCalls)
            assistantContent.Add(new ContentBlock.ToolUse(tc.Id, tc.Name, tc.ArgumentsJson));
        // Keeps an assistant turn in the history when the only output was a discarded tool call,
        // so the retry prompt follows it.
        if (assistantContent.Count == 0 && toolCallTruncated)
            assistantContent.Add(new ContentBlock.Text(IncompleteToolCallMessage));

        // An empty response adds no message at all.
        if (assistantContent.Count > 0)
            _messages.Add(new Message(MessageRole.Assistant, assistantContent));

        ctx.ToolCalls = toolCalls;
        ctx.StopReason = stopReason;
        ctx.Cancelled = cancelled;
        ctx.ToolCallTruncated = toolCallTruncated;
    }

    private AgentEvent.TokenUsage CreateTokenUsageEvent(TokenUsageSnapshot usage) => new(
        usage.InputTokens,
        usage.OutputTokens,
        usage.CacheReadTokens,
        usage.CacheCreationTokens)
    {
        CostUsd = usage.CostUsd,
        CostSource = usage.CostSource,
        SessionCost = _cost,
    };

    /// <summary>
    /// "{}" passes; "[1]", "{\"a\":" and whitespace fail, as does anything that does not parse.
    /// </summary>
    private static bool IsCompleteArgumentObject(string argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson)) return false;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same wrapping as the iteration chain: ToolMiddleware[0] runs outermost and the terminal step
    /// is the context-based ExecuteToolAsync.
    /// </summary>
    private ToolCallDelegate BuildToolPipeline()
    {
        ToolCallDelegate invoke = ExecuteToolAsync;
        for (int i = ToolMiddleware.Count - 1; i >= 0; i--)
        {
            var next = invoke;
            var current = ToolMiddleware[i];
            invoke = (ctx, ct) => current.InvokeAsync(ctx, next, ct);
        }
        return invoke;
    }

    /// <summary>
    /// Does nothing when middleware has already produced a Result, and leaves Result null when no
    /// active tool matches the name. Text output starting with "Error:" flags the call as an error.
    /// ToolException gives its message without logging; other exceptions are logged and set
    /// ErrorLogged; cancellation of this token propagates.
    /// </summary>
    private async Task ExecuteToolAsync(ToolCallContext context, CancellationToken ct)
    {
        if (context.Result != null)
            return;

        var matched = _activeTools.FirstOrDefault(t => t.Name == context.ToolName);
        if (matched == null)
            return;

        try
        {
            if (!await IsApprovedAsync(matched, context, ct))
            {
                context.Result = [new ContentBlock.Text("Error: The user denied permission to run '" + context.ToolName + "'.")];
                context.IsError = true;
                return;
            }

            context.ReportExecutionStarted?.Invoke();
            context.Result = await matched.InvokeAsync(context, ct);
            if (!context.IsError && context.Result is not null &&
                context.Result.OfType<ContentBlock.Text>().Any(static x => x.Value.TrimStart().StartsWith("Error:", StringComparison.Ordinal)))
            {
                context.IsError = true;
            }
        }
        catch (ToolException ex)
        {
            context.Result = [new ContentBlock.Text("Error: " + ex.Message)];
            context.IsError = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Log.Warning(_log, $"Tool '{context.ToolName}' threw {ex.GetType().Name}: {FormatToolErrorForLog([ex.Message])}");
            Log.Debug(_log, ex);
            context.Result = [new ContentBlock.Text("Error: " + ex.Message)];
            context.IsError = true;
            context.ErrorLogged = true;
        }
    }

    /// <summary>
    /// Checks run in order: tool says no approval is needed, a remembered rule (only Allow
    /// permits), the global auto-allow level at or above the tool's level, then the interactive
    /// callback. Without a callback the answer is DenyOnce.
    /// </summary>
    private async Task<bool> IsApprovedAsync(ResolvedTool tool, ToolCallContext context, CancellationToken ct)
    {
        if (!tool.RequiresApproval(context))
            return true;

        var permissionRequest = tool.GetApprovalRequest(context);
        var rememberedPermission = context.CheckPermission(permissionRequest.Key);
        if (rememberedPermission != null)
            return rememberedPermission is ToolPermissionState.Allow;

        if (ComponentSettings<AiSettings>.Current.AlwaysAllowToolPermissionLevel >= tool.PermissionLevel)
            return true;

        var approval = ApproveToolAsync is null
            ? ToolApproval.DenyOnce
            : await ApproveToolAsync(tool, permissionRequest, context, ct);
        RememberApproval(permissionRequest, approval);
        return approval.IsAllowed;
    }

    /// <summary>
    /// Only approvals that yield a permission to remember are stored, at the front of the session
    /// list; persistent ones are also written to global settings.
    /// </summary>
    private void RememberApproval(ToolPermissionRequest permissionRequest, ToolApproval approval)
    {
        if (approval.Remembered() is not { } permission)
            return;

        _toolPermissions.Insert(0, new ToolPermission { Key = permissionRequest.Key, Permission = permission });
        if (approval.IsPersistent)
            ComponentSettings<AiSettings>.Current.RememberToolPermission(permissionRequest.Key, permission);
    }

    /// <summary>
    /// Runs once; each plugin's dispose failure is logged without stopping the rest, and the
    /// session then detaches. The SessionContext itself is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var plugin in _pluginInstances.OfType<IDisposable>())
        {
            try
            {
                plugin.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(_log, $"Plugin '{plugin.GetType().Name}' failed to dispose: {ex.Message}");
            }
        }
        SessionContext.Detach(this);
    }

    /// <summary>
    /// Creates at most one instance per type across all calls that share the dictionary; types that
    /// cannot be created are filtered out and creation or cast failures are ignored.
    /// </summary>
    private static IReadOnlyList<T> Discover<T>(Dictionary<ITypeData, ITapPlugin> pluginInstances) where T : class, ITapPlugin
    {
        List<T> plugins = [];
        foreach (var type in TypeData.GetDerivedTypes<T>().Where(static type => type.CanCreateInstance))
        {
            try
            {
                if (!pluginInstances.TryGetValue(type, out var plugin))
                    pluginInstances[type] = plugin = (T)type.CreateInstance();
                plugins.Add((T)plugin);
            }
            catch { }
        }
        return plugins;
    }

    private CompactionCheckpoint Compaction { get; set; }
    /// <summary>
    /// The checkpoint applies only when its provider name and model id match the current Model and
    /// that model supports compaction; after a model switch it stays stored but inactive and comes
    /// back if the model is switched back.
    /// </summary>
    private CompactionCheckpoint ActiveCompaction
    {
        get
        {
            var checkpoint = Compaction;
            return checkpoint is not null && checkpoint.Provider == Model.Provider.Name && checkpoint.Model == Model.Id &&
                Model.Provider.GetCapabilities(Model.Id).HasFlag(ModelCapabilities.Compaction)
                ? checkpoint : null;
        }
    }
    /// <summary>
    /// Skips the first CoveredMessageCount non-ephemeral messages: with 10 messages and a count of
    /// 6, the last 4 are sent, plus any ephemeral message among the first 6. Always returns a copy.
    /// </summary>
    private IReadOnlyList<Message> ContextMessages
    {
        get
        {
            var covered = ActiveCompaction?.CoveredMessageCount ?? 0;
            if (covered == 0) return _messages.ToArray();
            List<Message> result = [];
            foreach (var message in _messages)
            {
                if (message.IsEphemeral || covered == 0) result.Add(message);
                else covered--;
            }
            return result;
        }
    }
    /// <summary>
    /// Every model request carries ContextMessages and the active checkpoint's context, so
    /// compacted messages are never resent.
    /// </summary>
    private ModelRequest CreateModelRequest(string systemPrompt, IReadOnlyList<ToolDefinition> tools) => new()
    {
        SystemPrompt = systemPrompt,
        Messages = ContextMessages,
        CompactedContext = ActiveCompaction?.Context,
        Tools = tools,
        Model = Model.Id,
        MaxOutputTokens = Model.MaxOutputTokens,
        ReasoningEffort = Model.ReasoningEffort,
    };

    /// <summary>
    /// Manual compaction through the iteration middleware chain, with a terminal that compacts
    /// instead of streaming a reply. Refuses while another operation runs, while a turn is
    /// suspended, when the model lacks compaction support, or when no uncovered messages exist. A
    /// middleware that skips the terminal leaves the result null, which is reported as blocked.
    /// </summary>
    public async Task<CompactionResult> CompactAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        lock (_steeringLock)
        {
            if (_acceptSteering) throw new InvalidOperationException("A session operation is running. Stop it before compacting.");
            _acceptSteering = true;
            _manualCompaction = true;
        }
        try
        {
            if (IsTurnSuspended)
                throw new InvalidOperationException("Resume the suspended tool handoff before compacting.");
            if (!Model.Provider.GetCapabilities(Model.Id).HasFlag(ModelCapabilities.Compaction))
                throw new NotSupportedException("The selected provider/model does not support native compaction.");

            if (ContextMessages.Count == 0) throw new InvalidOperationException("Nothing new to compact.");
            var discovery = new IterationContext(ContextMessages, [], SessionContext, _resourceProviders, null)
            {
                CompactedContext = ActiveCompaction?.Context
            };
            await SessionContext.ToolCatalog.GatherAsync(ToolProviders, discovery, ct);
            discovery.Tools = SessionContext.ToolCatalog.ActiveTools;
            var skills = GatherSkills(discovery);
            var context = new IterationContext(ContextMessages, discovery.Tools, SessionContext, _resourceProviders, skills)
            {
                SystemPrompt = DefaultSystemPrompt + FormatSkillsForPrompt(skills),
                CompactedContext = ActiveCompaction?.Context
            };
            CompactionResult result = null;
            // The terminal resolves and caps tools like RunIterationAsync so the compaction
            // request matches a normal request.
            await BuildIterationPipeline(async (context, token) =>
            {
                var tools = SessionContext.ToolCatalog.ResolveOverrides(context.Tools).Take(100).ToList();
                result = await CompactCoreAsync(CreateModelRequest(
                    context.SystemPrompt + FormatToolsForPrompt(tools),
                    tools.Select(static tool => tool.Definition).ToList()), CompactionReason.Manual, token);
            }).Invoke(context, ct);
            return result ?? throw new InvalidOperationException("Compaction was blocked by iteration middleware.");
        }
        finally
        {
            lock (_steeringLock) { _manualCompaction = false; _acceptSteering = false; }
        }
    }

    /// <summary>
    /// Requires no ephemeral messages and every tool use in the request answered. The covered count
    /// is all messages at the moment of the call. The cost is added before validation, so a
    /// discarded result is still charged. The checkpoint is installed only if Model is unchanged.
    /// </summary>
    private async Task<CompactionResult> CompactCoreAsync(
        ModelRequest request,
        CompactionReason reason,
        CancellationToken ct)
    {
        if (_messages.Any(static message => message.IsEphemeral))
            throw new InvalidOperationException("Cannot compact while ephemeral input is present.");
        HashSet<string> toolUses = [];
        // Request messages are the context view. Preserve their ordering, tool IDs, and embedded files exactly.
        foreach (var content in request.Messages.SelectMany(static message => message.Content))
        {
            if (content is ContentBlock.ToolUse use) toolUses.Add(use.Id);
            // A result removes its tool use from the set, so any id left over is a tool use
            // without a result.
            if (content is ContentBlock.ToolResult toolResult) toolUses.Remove(toolResult.ToolUseId);
        }
        if (toolUses.Count > 0) throw new InvalidOperationException("Cannot compact an incomplete tool-result batch.");

        var model = Model;
        var coveredMessageCount = _messages.Count;
        OnEvent?.Invoke(new AgentEvent.CompactionStarted(reason));
        CompactionResult result;
        try
        {
            result = await model.Provider.CompactAsync(request, ct);
            // When the provider reports no cost, its own estimate from the token counts is used.
            if (result.Usage.CostSource == CostSource.None)
            {
                var (usd, source) = model.Provider.EstimateCost(model.Id,
                    result.Usage.InputTokens, result.Usage.OutputTokens,
                    result.Usage.CacheReadTokens, result.Usage.CacheCreationTokens);
                result = result with { Usage = result.Usage with { CostUsd = usd, CostSource = source } };
            }
            _cost = _cost.Add(result.Usage.CostUsd, result.Usage.CostSource);
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(result.Context.Format) ||
                result.Context.Data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                throw new InvalidOperationException("The provider returned an empty compacted context.");
            if (!ReferenceEquals(Model, model))
                throw new InvalidOperationException("The model changed during compaction. The result was not installed.");

            Compaction = new()
            {
                Provider = model.Provider.Name,
                Model = model.Id,
                CoveredMessageCount = coveredMessageCount,
                Context = result.Context with { Data = result.Context.Data.Clone() },
                Usage = result.Usage,
            };
            // Manual compaction clears CurrentIteration so Usage reads _restoredUsage; automatic
            // compaction zeroes the live iteration's counters instead because the loop is still
            // using it.
            if (reason == CompactionReason.Manual) CurrentIteration = null;
            else if (CurrentIteration is { } iteration)
            {
                iteration.InputTokens = 0;
                iteration.OutputTokens = 0;
                iteration.CacheReadTokens = 0;
                iteration.CacheCreationTokens = 0;
                iteration.CostUsd = null;
                iteration.CostSource = CostSource.None;
            }
            _restoredUsage = new();
        }
        catch (Exception ex)
        {
            // The flag marks failures caused by this token's cancellation.
            OnEvent?.Invoke(new AgentEvent.CompactionFailed(reason, ex.Message, ex is OperationCanceledException && ct.IsCancellationRequested));
            throw;
        }
        // Runs after the checkpoint is installed so the count reflects the compacted request.
        await CountCompactedInputAsync(request, model, ct);
        OnEvent?.Invoke(CreateTokenUsageEvent(Usage));
        OnEvent?.Invoke(new AgentEvent.CompactionCompleted(reason, result.Usage));
        ct.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Counts the compacted request's input tokens to refresh Usage. A 15-second timeout bounds the
    /// call, and the count is applied only if the model, checkpoint and message count are
    /// unchanged. Any failure, including the timeout, is only logged.
    /// </summary>
    private async Task CountCompactedInputAsync(ModelRequest request, ModelInfo model, CancellationToken ct)
    {
        var checkpoint = Compaction;
        try
        {
            if (ct.IsCancellationRequested ||
                !model.Provider.GetCapabilities(model.Id).HasFlag(ModelCapabilities.TokenCounting))
                return;
            var probe = CreateModelRequest(request.SystemPrompt, request.Tools);
            var messageCount = _messages.Count;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var count = await model.Provider.CountTokensAsync(probe, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            if (count is null || count.InputTokens < 0)
                throw new InvalidOperationException("The provider returned an invalid input token count.");
            if (ReferenceEquals(Model, model) && ReferenceEquals(Compaction, checkpoint) &&
                _messages.Count == messageCount)
            {
                _restoredUsage = new() { InputTokens = count.InputTokens };
                if (CurrentIteration is { } current)
                    current.InputTokens = count.InputTokens;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(_log, "Post-compaction token counting unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Compacts when the last iteration's input plus output reaches the trigger. Example: window
    /// 200,000, threshold 80, max output 32,000 gives min(160,000, 168,000) = 160,000, so 150,000
    /// input plus 5,000 output does not compact. Cancellation marks the iteration cancelled; other
    /// failures are logged and ignored.
    /// </summary>
    private async Task AutoCompactAsync(ModelInfo model, CancellationToken ct)
    {
        if (ComponentSettings<AiSettings>.Current.EffectiveAutoCompactionThresholdPercent is not { } threshold)
            return;
        var iteration = CurrentIteration;
        // Context usage = what is being sent (input) + what is output.
        if (model.ContextWindow <= 0 || iteration.InputTokens <= 0 ||
            !ReferenceEquals(Model, model) || iteration.Cancelled || ct.IsCancellationRequested ||
            !model.Provider.GetCapabilities(model.Id).HasFlag(ModelCapabilities.Compaction) ||
            _messages.Any(static message => message.IsEphemeral))
            return;
        long used = (long)iteration.InputTokens + iteration.OutputTokens;
        // Output space is reserved only when the limit is positive and smaller than the window.
        int reserved = model.MaxOutputTokens > 0 && model.MaxOutputTokens < model.ContextWindow ? model.MaxOutputTokens : 0;
        // Adding 99 before dividing rounds the percentage up; the long casts keep the product from
        // overflowing int.
        long trigger = Math.Min((model.ContextWindow * (long)threshold + 99) / 100, model.ContextWindow - reserved);
        if (used < trigger) return;

        try
        {
            await CompactCoreAsync(CreateModelRequest(iteration.SystemPrompt,
                    iteration.Tools.Select(static tool => tool.Definition).ToList()),
                    CompactionReason.Threshold, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Lets RunAgentLoopAsync see the cancellation and stop after this compaction.
            iteration.Cancelled = true;
        }
        catch (Exception ex)
        {
            Log.Warning(
                _log,
                "Automatic compaction failed; continuing with the uncompacted context: " + ex.Message);
            Log.Debug(_log, ex);
        }
    }
}
