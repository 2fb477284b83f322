/*
 * Describes a local MCP server run as a subprocess and reached over standard input and output. The
 * constructor adds validation rules for the command and the environment variables. CreateTransport
 * builds launch options from the command, the space-split arguments and the variables, and on
 * Windows it routes some commands through cmd.exe. IsRecursiveMcpServer spots a command that
 * launches tap with "mcp start".
 */
using ModelContextProtocol.Client;

namespace OpenTap.Ai.Mcp;

/// <summary>A name/value pair.</summary>
[Display("Environment Variable")]
public class EnvironmentVariable
{
    /// <summary>Environment variable name of the pair.</summary>
    public string Name { get; set; }

    /// <summary>Environment variable value of the pair.</summary>
    public string Value { get; set; }
}

/// <summary>A subprocess that provides an MCP server.</summary>
[Display("Stdio MCP Server", "Spawns a subprocess for a local MCP server, communicating over standard input/output.")]
public class StdioMcpServer : McpServer
{
    /// <summary>Command to spawn for a stdio server.</summary>
    [Display("Command", "Executable to spawn for a stdio server, e.g. 'npx'.", "Stdio", 1)]
    public virtual string Command { get; set; } = "";

    /// <summary>Arguments for the command.</summary>
    [Display("Arguments", "Arguments for the command, e.g. '-y @modelcontextprotocol/server-everything'.", "Stdio", 2)]
    public virtual string Arguments { get; set; } = "";

    /// <summary>Environment variables for the server.</summary>
    [Display("Environment Variables", "Environment variables to set for the server process, in addition to the inherited environment.", "Stdio", 3)]
    public virtual List<EnvironmentVariable> EnvironmentVariables { get; set; } = new();

    /// <summary>Creates a stdio MCP server with default display settings.</summary>
    public StdioMcpServer()
    {
        Name = "Stdio";
        Rules.Add(() => !string.IsNullOrWhiteSpace(Command), "Command must be set.", nameof(Command));
        // The rule passes when the message is empty, and the same method supplies the message
        // shown when it fails.
        Rules.Add(() => ValidateEnvironmentVariables() == "",
            ValidateEnvironmentVariables, nameof(EnvironmentVariables));
    }

    /// <inheritdoc/>
    protected override IClientTransport CreateTransport()
    {
        return new StdioClientTransport(CreateTransportOptions());
    }

    internal StdioClientTransportOptions CreateTransportOptions()
    {
        // Arguments are split on spaces with no quote handling, so 'a "b c"' gives three tokens.
        // ToDictionary throws on duplicate names, which the validation rule reports ahead of time.
        StdioClientTransportOptions options = new()
        {
            Name = Name,
            Command = Command,
            Arguments = Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            EnvironmentVariables = EnvironmentVariables.ToDictionary(pair => pair.Name, pair => pair.Value),
        };

#pragma warning disable CA1416 // validated with System.OperatingSystem.IsWindows below.
        // On Windows, a command containing both whitespace and a shell metacharacter such as '|'
        // or '&' is run through cmd.exe.
        if (OperatingSystem.IsWindows() &&
            Command.Any(char.IsWhiteSpace) &&
            Command.IndexOfAny(['&', '^', '<', '>', '|']) >= 0)
        {
            options.Command = "cmd.exe";
            // The result is cmd.exe /d /c ( command args ). The /d flag skips cmd's AutoRun
            // commands, and the parentheses group the command line.
            options.Arguments = new[] { "/d", "/c", "(", Command }
                .Concat(options.Arguments)
                .Concat(new[] { ")" })
                .ToList();
        }
#pragma warning restore CA1416
        return options;
    }

    // Compares normalized tokens instead of using Path.GetFileName because some tokens aren't local filesystem paths.
    internal bool IsRecursiveMcpServer()
    {
        // Strips whitespace and quotes and keeps the last path segment, so "\"C:\\Tap\\tap.exe\""
        // becomes tap.exe.
        string commandName = Command.Trim().Trim('"').Replace('\\', '/').Split('/').Last();
        if (!commandName.Equals("tap", StringComparison.OrdinalIgnoreCase) &&
            !commandName.Equals("tap.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string[] arguments = Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Needs "mcp" and then "start" as the first two tokens, ignoring case. For example "mcp
        // start --x" matches, but "start mcp" does not.
        return arguments.Length >= 2 &&
               arguments[0].Equals("mcp", StringComparison.OrdinalIgnoreCase) &&
               arguments[1].Equals("start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string when valid. Duplicates are checked first using case-sensitive names,
    /// then empty names.
    /// </summary>
    private string ValidateEnvironmentVariables()
    {
        var duplicateGroups = EnvironmentVariables.GroupBy(env => env.Name)
            .Where(group => group.Count() > 1).ToArray();

        if (duplicateGroups.Any())
            return "Duplicate names are not allowed: " + string.Join(", ", duplicateGroups.Select(grp => grp.Key));

        if (EnvironmentVariables.Any(env => string.IsNullOrEmpty(env.Name)))
            return "Empty environment variable names are not allowed";

        return "";
    }
}
