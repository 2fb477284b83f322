/*
 * Runs the installed `tap` from the test output folder as an MCP server, over stdio and over HTTP.
 * It checks the listed tools, real bash and edit calls in the working directory, a skill resource,
 * and the `mcp list` output. The HTTP test reads the server URL from standard output. It then
 * kills that server and shows that a stdio forwarder attached by name starts a new one.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using OpenTap.Ai.Tests;

namespace OpenTap.Ai.Mcp.Tests;

/// <summary>`tap mcp start standalone` and `tap mcp list` run from this test's output folder, the installation.</summary>
public class McpStartTests
{
    /// <summary>
    /// The `tap` executable that sits next to the test assemblies.
    /// </summary>
    internal static readonly string Tap = Path.Combine(AppContext.BaseDirectory, "tap");

    /// <summary>
    /// Joins the text blocks of a tool result, one per line.
    /// </summary>
    static string Text(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text));

    static Dictionary<string, object?> Args(params (string Key, object? Value)[] pairs) => pairs.ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Runs `tap` to completion and returns its standard output. Reading to the end before waiting
    /// keeps a full output pipe from blocking the child.
    /// </summary>
    static string RunTap(params string[] args)
    {
        var info = new ProcessStartInfo(Tap) { RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public async Task StdioServesLocalToolsInTheWorkingDirectoryAndIsListed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The stdio transport launches the server process itself, with the temporary directory as
        // its working directory.
        await using var client = await McpClient.CreateAsync(new StdioClientTransport(new()
        {
            Name = "tap", Command = Tap, Arguments = ["mcp", "start", "standalone", "--working-directory", dir]
        }));

        var names = (await client.ListToolsAsync()).Select(tool => tool.Name).ToHashSet();
        Assert.Subset(names, new HashSet<string> { "bash", "edit", "read", "write", "script", "compile", "opentap_package_list" });
        var bash = await client.CallToolAsync("bash", Args(("command", "echo hello > a.txt && cat a.txt")));
        Assert.Contains("hello", Text(bash));
        // `edits` is an array of old/new text pairs applied to the file written by the bash call.
        var edit = await client.CallToolAsync("edit", Args(("path", "a.txt"), ("edits", new[] { Args(("oldText", "hello"), ("newText", "bye")) })));
        // `IsError` may be unset, so the check only rules out an explicit true.
        Assert.NotEqual(true, edit.IsError);
        Assert.Equal("bye", File.ReadAllText(Path.Combine(dir, "a.txt")).Trim());

        var skill = await client.ReadResourceAsync("opentap-package://management/SKILL.md");
        Assert.Contains("package", ((TextResourceContents)skill.Contents[0]).Text);
        // The stdio server is still running here, so `mcp list` shows it with its PID and port.
        Assert.Matches(@"standalone \(PID \d+, MCP port \d+\)", RunTap("mcp", "list"));
    }

    [Fact]
    public async Task HttpServesTheSameToolsAndAnAttachedForwarderRelaunchesItWhenGone()
    {
        var info = new ProcessStartInfo(Tap, ["mcp", "start", "standalone", "--transport", "http"]) { RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        try
        {
            string? url = null;
            // Reads output lines until one holds the local MCP URL. If the stream ends first,
            // `url` stays null.
            while (url is null && process.StandardOutput.ReadLine() is { } line)
                url = Regex.Match(line, @"http://127\.0\.0\.1:\d+/mcp") is { Success: true } match ? match.Value : null;
            await using var client = await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new Uri(url!) }));
            Assert.Contains("bash", (await client.ListToolsAsync()).Select(tool => tool.Name));
            Assert.Contains("hi there", Text(await client.CallToolAsync("bash", Args(("command", "echo hi there")))));

            // A forwarder attached by name relaunches the session when the one it attached to is gone.
            await using var forwarder = await McpClient.CreateAsync(new StdioClientTransport(new() { Command = Tap, Arguments = ["mcp", "start", "standalone"] }));
            Assert.Contains("before", Text(await forwarder.CallToolAsync("bash", Args(("command", "echo before")))));
            // Kills the HTTP server and its child processes, so the forwarder's next call finds
            // its session gone.
            process.Kill(true);
            process.WaitForExit();
            Assert.Contains("after", Text(await forwarder.CallToolAsync("bash", Args(("command", "echo after")))));
        }
        finally { process.Kill(true); }
    }
}
