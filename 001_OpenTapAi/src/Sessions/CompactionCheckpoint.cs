using System;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Sessions;

/// <summary>
/// A durable cut of session history: the first <see cref="CoveredMessageCount" /> messages of
/// <see cref="SessionState.Messages" /> are represented by <see cref="Context" />.
/// </summary>
public record CompactionCheckpoint
{
    public required string Provider { get; init; }
    public required string Model { get; init; }
    /// <summary>
    /// A value of 12 means messages at indexes 0 to 11 are covered by Context, and messages from
    /// index 12 onward are not.
    /// </summary>
    public required int CoveredMessageCount { get; init; }
    public required CompactedContext Context { get; init; }
    public TokenUsageSnapshot Usage { get; init; } = new();
    /// <summary>
    /// Defaults to the UTC time at construction when not supplied.
    /// </summary>
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
}
