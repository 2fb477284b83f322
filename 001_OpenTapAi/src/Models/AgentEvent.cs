using System.Collections.Generic;
#nullable enable
namespace OpenTap.Ai.Models 
{
    using OpenTap.Ai.Sessions;

    /// <summary>
    /// A streamed event the user transport can act on without knowing the wire format.
    /// Dispatch with pattern matching: <c>case AgentEvent.AssistantText t:</c>
    /// </summary>
    public abstract record AgentEvent
    {
        /// <summary>An assistant text block.</summary>
        public record AssistantText(string Text) : AgentEvent;

        /// <summary>An assistant reasoning ("thinking") block.</summary>
        public record AssistantReasoning(string Text) : AgentEvent;

        /// <summary>
        /// Tool call <strong>opened</strong>. The arguments are not carried here;
        /// they come with <see cref="ToolCallEnd"/>.
        /// </summary>
        public record ToolCallBegin(string Id, string Name) : AgentEvent
        {
            /// <summary>
            /// The positional Name parameter is captured here so the value passed to the
            /// constructor is normalized too; the init accessor below only runs for object
            /// initializers and with-expressions.
            /// </summary>
            private string name = ToolName.Normalize(Name);

            /// <summary>
            /// Redeclaring Id and ArgumentsJson as plain init properties keeps them settable in
            /// with-expressions while Name gets custom handling.
            /// </summary>
            public string Id { get; init; } = Id;

            public string Name
            {
                get => name;
                // Normalizing on init keeps a with-expression from storing a raw tool name, so
                // Name is always the normalized form.
                init => name = ToolName.Normalize(value);
            }
        }

        /// <summary>
        /// Tool call <strong>closed</strong> — the counterpart to
        /// <see cref="ToolCallBegin"/>, carrying the call's arguments as JSON.
        /// </summary>
        public record ToolCallEnd(string Id, string Name, string ArgumentsJson) : AgentEvent
        {
            /// <summary>
            /// Same pattern as ToolCallBegin, so both events of one call report the same normalized
            /// Name and can be matched.
            /// </summary>
            private string name = ToolName.Normalize(Name);

            public string Id { get; init; } = Id;
            public string ArgumentsJson { get; init; } = ArgumentsJson;

            public string Name
            {
                get => name;
                init => name = ToolName.Normalize(value);
            }
        }

        /// <summary>Tool <strong>actually beginning to run</strong>.</summary>
        public record ToolExecutionStarted(string Id, string Name) : AgentEvent;

        /// <summary>One streamed piece of the tool's own progress output.</summary>
        public record ToolOutputDelta(string Id, string Name, string Text) : AgentEvent;

        /// <summary>
        /// The tool's final output — <em>not</em> an assistant message.
        /// </summary>
        public record ToolOutput(
            string Id,
            string Name,
            IReadOnlyList<ContentBlock> Content,
            bool IsError) : AgentEvent
        {
            /// <summary>
            /// ToolOutput also normalizes, so its Name lines up with the ToolCallBegin and
            /// ToolCallEnd of the same call; Id, Content and IsError stay as the generated
            /// positional properties.
            /// </summary>
            private string name = ToolName.Normalize(Name);

            public string Name
            {
                get => name;
                init => name = ToolName.Normalize(value);
            }
        }

        /// <summary>Token accounting for the latest model call, plus the session's running total.</summary>
        public record TokenUsage(
            int InputTokens,
            int OutputTokens,
            int CacheReadTokens = 0,
            int CacheCreationTokens = 0) : AgentEvent
        {
            /// <summary>
            /// This call's own cost in USD, or <c>null</c> when nothing could be
            /// determined for it.
            /// </summary>
            public decimal? CostUsd { get; init; }

            /// <summary>
            /// Tells where CostUsd came from; when this is never set it holds the enum's default
            /// value.
            /// </summary>
            public CostSource CostSource { get; init; }

            /// <summary>Running total across the session, not just this call.</summary>
            public SessionCost SessionCost { get; init; } = new();
        }

        /// <summary>
        /// The set of pending steering instructions changed. Carries no payload.
        /// </summary>
        public record SteeringChanged : AgentEvent;

        /// <summary>Steering text that was delivered.</summary>
        public record SteeringDelivered(string Text) : AgentEvent;

        /// <summary>Compaction started, for the given <c>Reason</c>.</summary>
        public record CompactionStarted(CompactionReason Reason) : AgentEvent;

        /// <summary>Compaction done, with the token usage after compaction.</summary>
        public record CompactionCompleted(CompactionReason Reason, TokenUsageSnapshot Usage) : AgentEvent;

        /// <summary>Compaction failed or was cancelled.</summary>
        public record CompactionFailed(
            CompactionReason Reason,
            string Error,
            bool IsCancelled) : AgentEvent;

        /// <summary>The model finished responding.</summary>
        public record TurnComplete : AgentEvent;

        /// <summary>The user aborted the request.</summary>
        public record Cancelled : AgentEvent;
    }
}
