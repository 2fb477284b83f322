/*
 * Packages a tool's definition with the delegate that runs it and the rules for approving a call.
 * The context-free flag and resource path argument come from a ContextFreeAttribute on the origin
 * type. When no approval callbacks are given, every call needs approval.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OpenTap.Ai.Tools;

public sealed class ResolvedTool
{
    public ResolvedTool(
        ToolDefinition definition,
        Func<ToolCallContext, CancellationToken, Task<IReadOnlyList<ContentBlock>>> invokeAsync,
        ToolPermissionLevel permissionLevel,
        ITypeData originType,
        Func<ToolCallContext, bool>? requiresApproval = null,
        Func<ToolCallContext, ToolPermissionRequest>? getApprovalRequest = null,
        bool advertiseAlways = false)
    {
        Definition = definition;
        InvokeAsync = invokeAsync;
        PermissionLevel = permissionLevel;
        OriginType = originType;
        // A missing attribute leaves the tool not context-free, with no resource path argument.
        var contextFree = originType.GetAttribute<ContextFreeAttribute>();
        IsContextFree = contextFree is not null;
        ResourcePathArgument = contextFree?.ResourcePathArgument;
        // Default request id is "execute_" plus the tool name, for example "execute_read_file" for
        // read_file, carrying the permission level given here.
        RequiresApproval = requiresApproval ?? (_ => true);
        GetApprovalRequest = getApprovalRequest ?? (context =>
            ToolPermissionRequest.ForTool("execute_" + context.ToolName, context.ToolName, permissionLevel));
        AdvertiseAlways = advertiseAlways;
    }

    /// <summary>
    /// Properties set after construction override the attribute-derived values.
    /// </summary>
    public double Order { get; set; } = -10000;
    public bool IsContextFree { get; init; }
    public string? ResourcePathArgument { get; init; }
    public ITypeData OriginType { get; }
    public ToolPermissionLevel PermissionLevel { get; }
    public bool AdvertiseAlways { get; }
    public Func<ToolCallContext, bool> RequiresApproval { get; }
    public Func<ToolCallContext, ToolPermissionRequest> GetApprovalRequest { get; }
    public ToolDefinition Definition { get; }
    public string Name => Definition.Name;

    /// <summary>
    /// Receives the call context and a cancellation token and yields the content blocks that form
    /// the tool's result.
    /// </summary>
    public Func<ToolCallContext, CancellationToken, Task<IReadOnlyList<ContentBlock>>> InvokeAsync { get; }
}
