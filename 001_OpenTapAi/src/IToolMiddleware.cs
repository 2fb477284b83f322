using System.Threading;
using System.Threading.Tasks;

using OpenTap.Ai.Models;

namespace OpenTap.Ai;

/// <summary>
/// Middleware for tool calls. InvokeAsync receives the mutable call context and next,
/// which is the next middleware or the actual tool invocation. Implementations may inspect,
/// modify, deny, or handle the call.
/// </summary>
public interface IToolMiddleware : ITapPlugin
{
    /// <summary>Execution order. Lower values run first.</summary>
    int Order => 0;

    /// <summary>Invoke the pipeline for one tool call.</summary>
    Task InvokeAsync(ToolCallContext context, ToolCallDelegate next, CancellationToken ct);
}
