/*
 * Models a streamed model response as nested event records: text and reasoning fragments,
 * tool-call start, partial and final argument JSON keyed by Id, token counts with an optional
 * cost, and a stop reason.
 */
namespace OpenTap.Ai.Models;

public abstract record StreamEvent
{
    public record TextDelta(string Text) : StreamEvent;
    public record ReasoningDelta(string Text) : StreamEvent;
    public record ToolCallStart(string Id, string Name) : StreamEvent;
    public record ToolCallDelta(string Id, string PartialJson) : StreamEvent;
    public record ToolCallEnd(string Id, string Name, string ArgumentsJson) : StreamEvent;
    public record Usage(
        int InputTokens,
        int OutputTokens,
        int CacheReadTokens = 0,
        int CacheCreationTokens = 0) : StreamEvent
    {
        public decimal? CostUsd { get; init; }
        public CostSource CostSource { get; init; }
    }
    public record Done(string StopReason) : StreamEvent;
}
