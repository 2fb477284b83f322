using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Models;

/// <summary>
/// Result of a context compaction operation.
/// </summary>
/// <param name="Context">Provider-shaped portion, carried between requests within an iteration loop and written back to the session envelope.</param>
/// <param name="Usage">Token usage result of the compaction request.</param>
public record CompactionResult(CompactedContext Context, TokenUsageSnapshot Usage);
