using System;

namespace OpenTap.Ai.Sessions;

/// <summary>What a session listing shows: enough to choose a conversation, without loading it.</summary>
public record SessionSummary
{
    /// <summary>
    /// These defaults apply only when a property is left out of the initializer. Values copied from
    /// a loaded session are taken as they are.
    /// </summary>
    public string Id { get; init; } = "";
    public DateTimeOffset Created { get; init; }
    public DateTimeOffset Updated { get; init; }
    public string WorkingDirectory { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Model { get; init; } = "";
    public int MessageCount { get; init; }
    public string Summary { get; init; } = "";
}
