/*
 * Carries an interactive CLI conversation across a process restart that reloads plugins.
 * RestartTool is the entry point the model calls, and it hands the call to the CLI session.
 * RestartHandoff.Save then gives the pending restart request a fresh token and writes the session
 * twice: once under its own id, and once as a checkpoint keyed by that token and the session id.
 * After the restart, Restore or Fail reload both copies, check that they still agree, rewrite the
 * restart tool results with a final message and drop the checkpoint. AbandonPending and
 * CompletePending close out a pending request in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Cli;

internal static class RestartHandoff
{
    /// <summary>
    /// Call this only once the restart tool results are in the last message, because
    /// ValidateResults requires exactly one successful result there for each requested call id. The
    /// request is stored both in the live SessionContext and in the saved state's ContextItems, so
    /// Finish can read it back from either stored copy. The checkpoint copy is saved with an empty
    /// WorkingDirectory, which Finish later restores from the request. If either save throws, the
    /// checkpoint is deleted, any error from that delete is swallowed, and the original exception
    /// is rethrown.
    /// </summary>
    internal static string Save(ISessionStore store, AgentSession session, string summary)
    {
        var request = RestartRequest.Get(session.SessionContext) ?? throw new InvalidOperationException("No restart request is pending.");
        var state = session.GetSessionState(summary); ValidateResults(state, request);
        request = request with { Token = Guid.NewGuid().ToString("N"), SessionId = session.Id, WorkingDirectory = session.WorkingDirectory };
        var checkpointId = CheckpointId(request); ValidateId(checkpointId, session.Id);
        session.SessionContext.Items["OpenTap.Ai.Cli.Restart"] = request;
        var items = state.ContextItems.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal); items["OpenTap.Ai.Cli.Restart"] = request;
        state = state with { ContextItems = items };
        try { store.Save(state); store.Save(state with { Id = checkpointId, WorkingDirectory = "" }); return checkpointId; }
        catch { try { store.Delete(checkpointId); } catch { } throw; }
    }
    internal static SessionState Restore(ISessionStore store, string checkpointId, string sessionId) => Finish(store, checkpointId, sessionId, "Process restarted. Installed plugins have been reloaded.", false);
    internal static SessionState Fail(ISessionStore store, string checkpointId, string sessionId, string error) => Finish(store, checkpointId, sessionId, error, true);

    /// <summary>
    /// The two stored copies must agree on token, call ids, working directory, Created, Provider
    /// and Model, and the checkpoint id must rebuild from its own request. The rebuilt state
    /// replaces the session stored under sessionId. The checkpoint is deleted only after that save
    /// succeeds, and a failed delete is ignored.
    /// </summary>
    private static SessionState Finish(ISessionStore store, string checkpointId, string sessionId, string message, bool isError)
    {
        ValidateId(checkpointId, sessionId); var state = store.Load(checkpointId) ?? throw new InvalidOperationException("Restart checkpoint is missing or unreadable.");
        var request = GetRequest(state); if (request.SessionId != sessionId || CheckpointId(request) != checkpointId) throw new InvalidOperationException("Restart checkpoint token or session does not match.");
        ValidateResults(state, request);
        var original = store.Load(sessionId) ?? throw new InvalidOperationException("The session for this restart checkpoint is missing.");
        var originalRequest = GetRequest(original); ValidateResults(original, originalRequest);
        if (originalRequest.Token != request.Token || originalRequest.SessionId != sessionId || !originalRequest.CallIds.SequenceEqual(request.CallIds) || originalRequest.WorkingDirectory != request.WorkingDirectory || state.Created != original.Created || state.Provider != original.Provider || state.Model != original.Model)
            throw new InvalidOperationException("Restart checkpoint is stale or does not match the requested session.");
        state = Complete(state with { Id = sessionId, WorkingDirectory = request.WorkingDirectory }, message, isError);
        store.Save(state); try { store.Delete(checkpointId); } catch { } return state;
    }

    /// <summary>
    /// GetRequest throws when no restart request is stored, so this only works on states that still
    /// carry one. Each ToolResult whose ToolUseId is a requested call id is replaced by a single
    /// text block holding message and isError. All other blocks are kept unchanged.
    /// </summary>
    internal static SessionState Complete(SessionState state, string message, bool isError = false)
    {
        var ids = GetRequest(state).CallIds.ToHashSet(StringComparer.Ordinal);
        var items = state.ContextItems.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal); items.Remove("OpenTap.Ai.Cli.Restart");
        return state with
        {
            ContextItems = items,
            Messages = state.Messages.Select(m => m with { Content = m.Content.Select(block => block is ContentBlock.ToolResult call && ids.Contains(call.ToolUseId) ? new ContentBlock.ToolResult(call.ToolUseId, new[] { new ContentBlock.Text(message) }, isError) : block).ToArray() }).ToArray()
        };
    }

    internal static void AbandonPending(AgentSession session)
    {
        if (RestartRequest.Get(session.SessionContext) is null) return;
        CompletePending(session, "Error: Restart handoff was not continued.");
    }

    internal static void CompletePending(AgentSession session, string error)
    {
        var state = Complete(session.GetSessionState(""), error, true);
        session.LoadHistory(state.Messages);
        session.SessionContext.Items.Remove("OpenTap.Ai.Cli.Restart");
    }

    private static RestartRequest GetRequest(SessionState state) => state.ContextItems.TryGetValue("OpenTap.Ai.Cli.Restart", out var value) && value is RestartRequest request ? request : throw new InvalidOperationException("Restart request metadata is missing or has already been consumed.");
    private static string CheckpointId(RestartRequest request) => "restart-" + request.Token + "-" + request.SessionId;
    private static void ValidateId(string checkpointId, string sessionId)
    {
        // The id is "restart-" (8 chars), then a 32-char N-format GUID at indexes 8–39, then '-'
        // at index 40, then the session id. The minimum length of 42 guarantees a non-empty
        // session id; for session id "abc" the id is 44 chars long. Session ids containing a slash
        // or backslash are rejected.
        if (!checkpointId.StartsWith("restart-", StringComparison.Ordinal) || checkpointId.Length < 42 || !Guid.TryParseExact(checkpointId.Substring(8, 32), "N", out _) || checkpointId[40] != '-' || checkpointId.Substring(41) != sessionId || sessionId.IndexOfAny(['/', '\\']) >= 0)
            throw new InvalidOperationException("Invalid restart checkpoint identifier.");
    }
    private static void ValidateResults(SessionState state, RestartRequest request)
    {
        var callIds = request.CallIds;
        if (callIds is null || callIds.Length == 0 || callIds.Any(string.IsNullOrWhiteSpace) || callIds.Distinct(StringComparer.Ordinal).Count() != callIds.Length) throw new InvalidOperationException("Restart request must identify distinct tool calls.");
        var calls = state.Messages.SelectMany(m => m.Content).OfType<ContentBlock.ToolUse>().Where(call => call.Name == "restart").Select(call => call.Id).ToHashSet(StringComparer.Ordinal);
        // Only the last message is searched for results, so the restart calls must belong to the
        // current tool batch. A call counts only if it has exactly one non-error result there.
        var results = state.Messages.LastOrDefault()?.Content.OfType<ContentBlock.ToolResult>().ToArray() ?? [];
        if (callIds.Any(id => !calls.Contains(id) || results.Count(r => r.ToolUseId == id && !r.IsError) != 1)) throw new InvalidOperationException("Restart request does not match completed calls in the current tool batch.");
    }
}
[Display("restart", "Restart the interactive CLI to reload installed plugins, preserving this conversation and continuing the current turn automatically. Other calls in the same batch finish before restarting; use newly installed tools only after this call returns.", Order: -10_000)]
public sealed class RestartTool : ITextTool
{
    /// <summary>
    /// AlwaysAsk makes the user approve every restart. The tool is offered only while a
    /// CliSessionState is registered in the session items.
    /// </summary>
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.AlwaysAsk;
    public bool AdvertiseAlways => true;
    public bool IsAvailable(IterationContext context) => context.Session.Items.TryGetValue("OpenTap.Ai.Cli.Session", out var v) && v is CliSessionState;

    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!(context.IterationContext.Session.Items.TryGetValue("OpenTap.Ai.Cli.Session", out var value) && value is CliSessionState session))
            return Task.FromResult("Error: Restart is available only in an interactive CLI session.");
        return Task.FromResult(session.RequestRestart(context, ct));
    }
}
