/*
 * Starts stub model servers as child processes for the tests in the "model server" collection,
 * which share one instance through ModelServerCollection. Each server is launched with dotnet on
 * port 0, and its standard output is read until the listening URL appears. That URL plus "/v1"
 * becomes the base address, and Dispose kills every started process tree. Model wraps such an
 * address in a custom provider with a single model, and NoteTool is a plug-in tool for the tests
 * to discover.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using OpenTap.Ai.Providers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenTap.Ai.Tests;

/// <summary>stubs/ModelServer started as processes on free 127.0.0.1 ports: plain, slow (for steering and cancel), and small (context limit).</summary>
public sealed class ModelServerFixture : IDisposable
{
    private readonly List<Process> processes = [];
    public string Plain { get; }
    public string Slow { get; }
    public string Small { get; }

    public ModelServerFixture()
    {
        Plain = Start();
        Slow = Start("--delay-ms", "40");
        Small = Start("--max-request-bytes", "6000");
    }

    private string Start(params string[] options)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Port 0 lets the operating system choose a free port, which the server then reports on
        // its output.
        foreach (var argument in new[] { FindServer(), "--urls", "http://127.0.0.1:0" }.Concat(options))
            info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        processes.Add(process);
        // The loop ends when output closes, so a server that exits before reporting its address
        // leads to the exception below.
        while (process.StandardOutput.ReadLine() is { } line)
        {
            if (Regex.Match(line, @"Now listening on: (http://\S+)") is { Success: true } match)
            {
                // The rest of the output is drained in the background so a full pipe cannot block
                // the server.
                _ = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                return match.Groups[1].Value + "/v1";
            }
        }
        throw new InvalidOperationException("The model server did not start.");
    }

    /// <summary>The server's build output, in the artifacts layout or beside its project.</summary>
    private static string FindServer()
    {
        // Walks up from the test binaries to the file system root, trying both layouts in each
        // folder; the nearest match wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            foreach (var candidate in new[] { "ModelServer/debug/ModelServer.dll", "stubs/ModelServer/bin/Debug/net10.0/ModelServer.dll" })
                if (File.Exists(Path.Combine(dir.FullName, candidate)))
                    return Path.Combine(dir.FullName, candidate);
        throw new FileNotFoundException("ModelServer.dll was not built.");
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            // Kill(true) also ends any child processes of each server.
            process.Kill(true);
            process.Dispose();
        }
    }

    /// <summary>A Custom provider pointed at a server, with one model.</summary>
    public static ModelInfo Model(string baseUrl, ModelClientKind client = ModelClientKind.OpenAI,
        OpenAIEndpointKind endpoint = OpenAIEndpointKind.Responses, int maxOutput = 1000, int window = 100_000, bool compaction = false)
    {
        var definition = new ModelDefinition("stand-in", window, maxOutputTokens: maxOutput);
        var provider = new CustomModelProvider
        {
            Client = client, EndpointKind = endpoint, BaseUrl = baseUrl, NativeCompaction = compaction, AvailableModels = [definition]
        };
        return new ModelInfo(provider, definition);
    }
}

/// <summary>
/// Test classes marked with the "model server" collection share the single fixture created for this
/// collection.
/// </summary>
[CollectionDefinition("model server")]
public sealed class ModelServerCollection : ICollectionFixture<ModelServerFixture>;

/// <summary>A plug-in tool found by discovery; it needs approval (Write is above the default always-allow level).</summary>
[Display("note", "Returns the text, repeated.")]
public sealed class NoteTool : ITextTool
{
    [Display("text", "Text to note.")]
    public string Text { get; set; } = "";

    [Display("repeat", "How often.")]
    public int Repeat { get; set; } = 1;

    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Write;
    public bool AdvertiseAlways => true;

    /// <summary>
    /// Text "ab" with Repeat 3 gives "noted ababab". Repeat 0 gives "noted ", and a negative Repeat
    /// makes Enumerable.Repeat throw.
    /// </summary>
    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct) =>
        Task.FromResult("noted " + string.Concat(Enumerable.Repeat(Text, Repeat)));
}
