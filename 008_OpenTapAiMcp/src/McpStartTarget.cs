/*
 * Represents startup outcomes as sealed record variants: attach, launch, usage error or failure.
 */
using System;

namespace OpenTap.Ai.Mcp
{
    internal abstract record McpStartTarget
    {
        /// <summary>
        /// Type defaults to null when the caller omits it.
        /// </summary>
        public sealed record Attach(int Pid, Session Session, string Type = null) : McpStartTarget;
        public sealed record Launch(string Type) : McpStartTarget;
        public sealed record Usage(string Error) : McpStartTarget;
        public sealed record Failure(string Error) : McpStartTarget;
    }

}
