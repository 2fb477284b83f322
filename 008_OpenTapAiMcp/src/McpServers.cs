namespace OpenTap.Ai.Mcp;

/// <summary>All MCP servers the agent may connect to.</summary>
[Display("MCP Servers", "Configured MCP servers whose tools are offered to the agent.", Order: 20)]
[SettingsGroup("AI")]
public class McpServers : ComponentSettingsList<McpServers, McpServer>
{
}
