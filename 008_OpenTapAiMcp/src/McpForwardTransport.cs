/*
 * Names the two transport kinds, Http and Stdio, as a closed set.
 */
using OpenTap;

namespace OpenTap.Ai.Mcp;

internal enum McpForwardTransport
{
    Http,
    Stdio
}
