using System.Threading;
using System.Threading.Tasks;

using OpenTap.Ai.Models;

namespace OpenTap.Ai;

/// <summary>
/// Middleware invoked once per agent loop iteration, wrapping the rest of the
/// pipeline. Implementations may observe or mutate the iteration context
/// and must call next once unless they intentionally short circuit the iteration.
/// </summary>
public interface IIterationMiddleware : ITapPlugin
{
    /// <summary>Execution order. Lower values run first.</summary>
    int Order => 0;

    /// <summary>Invoke the middleware for an iteration.</summary>
    Task InvokeAsync(IterationContext iteration, IterationDelegate next, CancellationToken ct);
}
