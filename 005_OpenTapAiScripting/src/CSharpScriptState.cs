/*
 * Holds the session's persisted script variables and reads their values through the session's
 * script runtime. The public GetValueAsync confirms this instance is the one stored in the session
 * under SessionItemKey, finds the variable by name and passes it to the internal overload. That
 * overload gets or creates the compilation session and runtime, then runs the runtime lookup on a
 * TapThread. Cancelling the token aborts that thread and ends the wait.
 */
using System.Text.Json.Serialization;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Scripting;

/// <summary>
/// Persistent C# execution objects associated with a chat session.
/// </summary>
public sealed class CSharpScriptState : ISessionSerializable
{
    public const string SessionItemKey = "OpenTap.Ai.CSharpScriptState";
    public List<CSharpScriptVariable> Variables { get; set; } = [];

    /// <summary>
    /// Returns the value of a persisted script variable from the session's script runtime.
    /// </summary>
    public async Task<object?> GetValueAsync(OpenTap.Ai.SessionContext session, string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The factory returns this, so a session with no entry adopts this instance; an entry
        // holding another instance throws.
        if (session.GetOrCreate(SessionItemKey, () => this) != this)
            throw new InvalidOperationException("This script state does not belong to the supplied session.");
        var variable = Variables.FirstOrDefault(item => item.Name == name)
            ?? throw new KeyNotFoundException($"Script variable '{name}' was not found.");
        return await GetValueAsync(session, variable, ct);
    }

    internal async Task<object?> GetValueAsync(OpenTap.Ai.SessionContext session, CSharpScriptVariable variable, CancellationToken ct)
    {
        var compilations = CSharpCompilationSession.GetOrCreate(session);
        var runtime = session.GetOrCreate(CSharpScriptRuntime.RuntimeItemKey, () => new CSharpScriptRuntime(this, compilations));
        // Continuations run asynchronously, so awaiting code does not resume on the TapThread that
        // sets the result.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = OpenTap.TapThread.Start(() =>
        {
            // The runtime call is blocked on inside the TapThread, and its result or failure is
            // forwarded to the waiting task.
            try { completion.TrySetResult(runtime.GetValueAsync(variable, ct).GetAwaiter().GetResult()); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || OpenTap.TapThread.Current.AbortToken.IsCancellationRequested) { completion.TrySetCanceled(ct.IsCancellationRequested ? ct : OpenTap.TapThread.Current.AbortToken); }
            catch (Exception ex) { completion.TrySetException(ex); }
        }, "C# script variable");
        using var registration = ct.Register(thread.Abort);
        // WaitAsync(ct) lets the caller stop waiting even if the thread has not finished.
        return await completion.Task.WaitAsync(ct);
    }
}
