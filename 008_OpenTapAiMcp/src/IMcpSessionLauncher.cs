using System.Threading;

namespace OpenTap.Ai.Mcp;

/// <summary>Contributes a launchable MCP server to <see cref="McpSessionCommand"/>.</summary>
public interface IMcpSessionLauncher
{
    /// <summary>The command-line value selecting this launcher.</summary>
    string Name { get; }

    /// <summary>Runs the MCP server and returns its process exit code.</summary>
    /// <param name="ct">Requests cooperative shutdown of the server.</param>
    int Execute(CancellationToken ct);

    /// <summary>
    /// Opts a launcher in or out of the command's implicit start policy.
    /// <para>True runs the unprefixed command immediately without locating a session or requiring a prefix.</para>
    /// <para>False keeps normal start behavior and starts only when requested with prefix ++.</para>
    /// </summary>
    bool IsContextFreeHost => false;
}
