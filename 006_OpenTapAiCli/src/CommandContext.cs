using OpenTap.Ai.Cli.Completion;
using OpenTap.Ai.Models;
using OpenTap.Ai.Tools;

namespace OpenTap.Ai.Cli;

/// <summary>
/// Mutable command state owned by the CLI session. The factory rebinds these collections after an agent rebuild.
/// </summary>
internal sealed class CommandContext(
    ConversationSession session,
    FactoryContext factory,
    ToolRegistry tools,
    SlashCommands slashCommands,
    AgentLoop agent)
{
    internal ConversationSession Session { get; } = session;

    internal FactoryContext Factory { get; } = factory;

    internal ToolRegistry Tools { get; } = tools;

    internal SlashCommands SlashCommands { get; } = slashCommands;

    internal ModelRegistry ModelRegistry => Factory.Registry;

    /// <summary>
    /// Replaceable after construction through SetAgent, unlike the other members, so callers should
    /// read Agent each time rather than keep their own copy.
    /// </summary>
    internal AgentLoop Agent { get; private set; } = agent;

    /// <summary>Command-disabled tools; synchronized updates are visible to future resolver calls.</summary>
    internal List<ToolDefinition> DisabledTools { get; } =
        tools.GetTools(enabledOnly: false).Where(tool => !tool.Enabled).ToList();

    internal void SetAgent(AgentLoop value) => Agent = value;

    /// <summary>
    /// Only a flag; setting it does nothing here, and it is acted on wherever the session reads it.
    /// </summary>
    internal bool RequestCompletionReset { get; set; }
}
