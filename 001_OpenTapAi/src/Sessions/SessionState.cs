/*
 * An immutable snapshot of one session: its identity and timestamps, provider and model settings,
 * usage and cost totals, message history, pending steering messages, permissions, tool catalog,
 * optional compaction checkpoint and extra context items. Every property is init-only, so changes
 * produce a copy through a with-expression.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Sessions;

public record SessionState
{
    public string Id { get; init; } = "";
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; init; }
    public string WorkingDirectory { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public string? ReasoningEffort { get; init; } = null;
    public int ContextWindow { get; init; } = 0;
    public string Summary { get; init; } = "";
    public TokenUsageSnapshot Usage { get; init; } = new();
    public SessionCost Cost { get; init; } = new();
    /// <summary>
    /// Collections default to empty arrays instead of null, so a fresh state can be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<Message> Messages { get; init; } = Array.Empty<Message>();
    public IReadOnlyList<string> PendingSteeringMessages { get; init; } = Array.Empty<string>();
    public bool IsTurnSuspended { get; init; } = false;
    public IReadOnlyList<ToolPermission> Permissions { get; init; } = Array.Empty<ToolPermission>();
    public ToolCatalogState ToolCatalog { get; init; } = new();
    public CompactionCheckpoint? Compaction { get; init; } = null;
    public int Version { get; init; } = 1;
    /// <summary>
    /// The default is a new empty dictionary, reachable only through the read-only interface, and
    /// its values may be null.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ContextItems { get; init; } = new Dictionary<string, object?>();
}
