/*
 * Immutable records that capture session state for saving: token counts with an optional cost and
 * its source, per-key tool permission states, and the tool catalog's active tool names with
 * per-tool usage counts.
 */
using System;
using System.Collections.Generic;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Sessions;

public record TokenUsageSnapshot
{
    public int InputTokens { get; init; }
    public int OutputTokens { get; init; }
    public int CacheReadTokens { get; init; }
    public int CacheCreationTokens { get; init; }
    public decimal? CostUsd { get; init; }
    public CostSource CostSource { get; init; }
}

public record ToolPermission
{
    public string Key { get; init; } = "";
    public ToolPermissionState Permission { get; init; }
}

public record ToolUsageSnapshot(string Name, int Count, long LastUsed);

public record ToolCatalogState
{
    /// <summary>
    /// Both lists default to empty arrays rather than null when not set.
    /// </summary>
    public IReadOnlyList<string> ActiveTools { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ToolUsageSnapshot> Usage { get; init; } = Array.Empty<ToolUsageSnapshot>();
}
