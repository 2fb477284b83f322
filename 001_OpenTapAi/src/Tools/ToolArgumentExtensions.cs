using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

public static class ToolArgumentExtensions
{
    /// <summary>
    /// Arguments as recorded for a completed tool call, with the tool's IRawArgumentNormalizer
    /// applied if it has one. Any failure leaves the arguments unchanged.
    /// </summary>
    public static string NormalizedArguments(this AgentEvent.ToolCallEnd call)
        => ToolReflection.NormalizeArguments(call.Name, call.ArgumentsJson);

    public static string NormalizedArguments(this ContentBlock.ToolUse call)
        => ToolReflection.NormalizeArguments(call.Name, call.ArgumentsJson);
}
