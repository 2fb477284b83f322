/*
 * Holds per-conversation state: a working directory, a tool catalog, a keyed item store and at
 * most one attached agent session, whose model it exposes. GetOrCreate builds each item once per
 * key. Disposable items it builds are owned by the context and disposed along with it, after which
 * attaching or creating items throws.
 */
using System;
using System.Collections.Generic;
using OpenTap.Ai.Models;
using OpenTap.Ai.Tools;

namespace OpenTap.Ai;

/// <summary>Shared context objects owned by a session and its sub-agents.</summary>
public sealed class SessionContext : IDisposable
{
    private bool disposed;
    private AgentSession? agent;
    private readonly List<IDisposable> owned = [];

    /// <summary>Create a standalone session context for a provider stream.</summary>
    /// <param name="workingDirectory">Optional working directory; defaults to the current directory.</param>
    public SessionContext(string? workingDirectory = null) =>
        WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory;

    public ToolCatalog ToolCatalog { get; } = new();
    public string WorkingDirectory { get; }
    public ModelInfo? Model => agent?.Model;
    public Dictionary<string, object> Items { get; } = new(StringComparer.Ordinal);
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;

    internal void Attach(AgentSession session)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (agent is not null)
            throw new InvalidOperationException("The context already has an attached agent.");
        agent = session;
    }

    /// <summary>
    /// Clears the agent only when this same session is attached, so a late detach from an earlier
    /// session leaves a newer one in place.
    /// </summary>
    internal void Detach(AgentSession session)
    {
        if (ReferenceEquals(agent, session))
            agent = null;
    }

    /// <summary>Store provider/tool state once for this conversation.</summary>
    public T GetOrCreate<T>(string key, Func<T> factory) where T : class
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Items.TryGetValue(key, out var existing))
        {
            if (existing is T typed)
                return typed;
            throw new InvalidOperationException($"Session item '{key}' is not a {typeof(T).Name}.");
        }

        // A factory that returns null throws instead of storing the null. Only values created here
        // are tracked for disposal; entries added straight to Items are not.
        var value = factory() ?? throw new InvalidOperationException($"Factory for session item '{key}' returned null.");
        Items.Add(key, value);
        if (value is IDisposable disposable)
            owned.Add(disposable);
        return value;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        agent = null;
        Items.Clear();

        // Disposes in reverse creation order; a failing item is logged and the remaining items are
        // still disposed.
        for (var index = owned.Count - 1; index >= 0; index--)
        {
            try
            {
                owned[index].Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning(Log.CreateSource("AI Session"), "Session item cleanup failed: " + ex.Message);
            }
        }

        owned.Clear();
    }
}
