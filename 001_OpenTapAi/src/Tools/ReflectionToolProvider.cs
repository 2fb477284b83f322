/*
 * Finds every creatable ITool plugin type, builds one prototype per type, and yields a
 * ResolvedTool for each prototype that reports itself available. Resolve chooses the text or
 * structured builder by the interface the tool implements. It passes factories that create new
 * instances of the same type, plus delegates for execution and approval.
 */
using System.Runtime.CompilerServices;
using OpenTap;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

[Display("reflection", "Exposes ITool plugins as tools, using their annotated properties as parameters.")]
public class ReflectionToolProvider : IToolProvider
{
    public async IAsyncEnumerable<ResolvedTool> GetToolsAsync(IterationContext context, [EnumeratorCancellation] CancellationToken ct)
    {
        foreach (var type in TypeData.GetDerivedTypes<ITool>().Where(type => type.CanCreateInstance))
        {
            ResolvedTool? resolved;
            try
            {
                var tool = (ITool)type.CreateInstance();
                // Availability is checked on the prototype before any resolving work is done.
                if (!tool.IsAvailable(context)) continue;
                resolved = Resolve(tool);
            }
            catch
            {
                // A failure while constructing, checking availability or resolving skips only that
                // type and does not stop the enumeration.
                resolved = null;
            }
            if (resolved == null)
                continue;
            yield return resolved;
        }
        // Nothing is actually awaited in this method.
        await Task.CompletedTask;
    }

    public static ResolvedTool Resolve(ITool prototype)
    {
        var type = TypeData.GetTypeData(prototype);
        return prototype switch
        {
            ITextTool text => AnnotatedToolBuilder.Create(
                text,
                () => (ITextTool)type.CreateInstance(),
                (tool, context, ct) => tool.ExecuteAsync(context, ct),
                text.PermissionLevel,
                (tool, context) => tool.RequiresApproval(context),
                (tool, context) => tool.GetApprovalRequest(context),
                text.AdvertiseAlways),
            IMultiModalTool structured => AnnotatedToolBuilder.CreateStructured(
                structured,
                () => (IMultiModalTool)type.CreateInstance(),
                (tool, context, ct) => tool.ExecuteAsync(context, ct),
                structured.PermissionLevel,
                (tool, context) => tool.RequiresApproval(context),
                (tool, context) => tool.GetApprovalRequest(context),
                structured.AdvertiseAlways),
            _ => throw new ArgumentException("Tools must implement ITextTool or IMultiModalTool.", nameof(prototype))
        };
    }
}
