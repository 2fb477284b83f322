/*
 * Two editor tool origins, the panel or MCP, numbered 0 and 1.
 */
namespace AIPanel
{
    public enum EditorToolOrigin
    {
        Panel = 0,
        Mcp = 1,
    }
}
