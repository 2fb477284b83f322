/*
 * Model-facing tool that passes a list of tool names to the session's tool catalog and returns the
 * catalog's text reply as the result. It is always advertised, but offered only when the session
 * has a model.
 */
using System.ComponentModel.DataAnnotations;
using OpenTap.Ai.Models;
namespace OpenTap.Ai.Tools;

/// <summary>
/// Bridge tool: makes other registered tools available in subsequent requests.
/// </summary>
[Display("load_tools",
         "Make specific tools available in subsequent requests. Read skills to discover tool names. Least-used tools are evicted when the 100-tool limit is reached.")]
public sealed class LoadToolsTool : ITextTool
{
    [Display("tools", "Names of the tools to load.")]
    public List<string>? Tools { get; set; }

    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.None;
    public bool AdvertiseAlways => true;

    public bool IsAvailable(IterationContext context) => context.Session.Model != null;

    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A missing list returns error text rather than throwing; an empty list is passed through
        // to the catalog.
        if (Tools == null)
            return Task.FromResult("Error: tools is required.");

        return Task.FromResult(context.IterationContext.Session.ToolCatalog.LoadTools(Tools));
    }
}
