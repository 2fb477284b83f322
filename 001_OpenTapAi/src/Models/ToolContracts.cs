using System.Reflection;
using System.Text.Json;

namespace OpenTap.Ai.Models;

/// <summary>A tool whose result is text.</summary>
public interface ITextTool : ITool
{
    Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct);
}

/// <summary>A tool whose result is ordered content blocks (text, images, files).</summary>
public interface IMultiModalTool : ITool
{
    Task<IReadOnlyList<ContentBlock>> ExecuteAsync(ToolCallContext context, CancellationToken ct);
}

/// <summary>Lists tools for an iteration.</summary>
public interface IToolProvider : ITapPlugin
{
    IAsyncEnumerable<ResolvedTool> GetToolsAsync(IterationContext context, CancellationToken ct);
}

/// <summary>Lists skills for an iteration.</summary>
public interface ISkillProvider : ITapPlugin
{
    IReadOnlyList<SkillInfo> GetSkills(IterationContext context);
}

/// <summary>Rewrites a tool's raw JSON arguments before they are bound.</summary>
public interface IRawArgumentNormalizer
{
    JsonElement Normalize(JsonElement raw);
}

/// <summary>Marks a session context item that is saved with the session.</summary>
public interface ISessionSerializable
{
}

/// <summary>A provider that signs its user in interactively.</summary>
public interface ISignInModelProvider
{
    /// <summary>The account in use, empty when signed out.</summary>
    string SignedInUser { get; }

    /// <summary>Connects with stored credentials only; false when a sign-in is needed.</summary>
    Task<bool> TryConnectAsync(CancellationToken ct);

    /// <summary>Signs in interactively, reporting instructions through notify.</summary>
    Task SignInAsync(Action<SignInNotice> notify, CancellationToken ct);
}

public delegate Task ToolCallDelegate(ToolCallContext context, CancellationToken ct);

public delegate Task IterationDelegate(IterationContext context, CancellationToken ct);

/// <summary>What the model is told about a tool.</summary>
public sealed record ToolDefinition(string Name, string Description, JsonElement InputSchema)
{
    public string Name { get; init; } = ToolName.Normalize(Name);
}

/// <summary>Tool and permission-key spelling.</summary>
public static class ToolName
{
    /// <summary>Trimmed, lower-case form under which tools are registered and called.</summary>
    public static string Normalize(string name) => (name ?? "").Trim().ToLowerInvariant();

    /// <summary>Keys of the form <c>execute_&lt;tool&gt;</c> compare by the normalized tool name; others as trimmed.</summary>
    public static string NormalizePermissionKey(string key)
    {
        key = (key ?? "").Trim();
        return key.StartsWith("execute_", StringComparison.OrdinalIgnoreCase)
            ? "execute_" + Normalize(key["execute_".Length..])
            : key;
    }
}

/// <summary>A failure reported back to the model as the tool's error text.</summary>
public class ToolException : Exception
{
    public ToolException(string message) : base(message)
    {
    }
}

public static class ToolError
{
    /// <summary>The message of the exception that really failed, unwrapping reflection and task wrappers.</summary>
    public static string Describe(Exception ex)
    {
        while (ex is TargetInvocationException or AggregateException { InnerExceptions.Count: 1 } && ex.InnerException is { } inner)
            ex = inner;
        return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
    }
}
