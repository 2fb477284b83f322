/*
 * Serves the tool set over MCP on a loopback HTTP port. RunAsync builds handlers that each create
 * a fresh iteration context from the session, and registers the chosen port under the process id
 * in McpSessionRegistry until the server stops. Resource reads and tool calls share a one-slot
 * semaphore, so only one of them runs at a time, while listings run without it. RunHttpAsync feeds
 * HttpListener requests into a stateless Streamable HTTP transport. invokeToolAsync and
 * createIterationAsync build middleware chains with the first middleware outermost and the default
 * step innermost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using OpenTap;
using OpenTap.Ai.Models;
using ContentBlock = OpenTap.Ai.Models.ContentBlock;

namespace OpenTap.Ai.Mcp;

/// <summary>
/// Host that owns the MCP Streamable HTTP listener. It serves the tools and resources
/// of the tool set to external agents.
/// </summary>
public static class McpHost
{
    static readonly TraceSource log = Log.CreateSource("McpHost");

    /// <summary>Starts the localhost MCP server and runs it until cancellation.</summary>
    public static Task RunAsync(
        string name,
        SessionContext sessionContext,
        CancellationToken cancellationToken)
        => RunAsync(name, sessionContext, cancellationToken, contextFreeHost: false);

    /// <summary>
    /// Starts the localhost MCP server and runs it until cancellation, using a tool set created
    /// for <paramref name="contextFreeHost"/>.
    /// </summary>
    public static async Task RunAsync(
        string name,
        SessionContext sessionContext,
        CancellationToken cancellationToken,
        bool contextFreeHost)
    {
        // Both the tool set and the semaphore are disposed when RunAsync returns, after
        // RunHttpAsync has stopped serving.
        using var toolSet = new McpToolSet(contextFreeHost);
        using var toolCallLock = new SemaphoreSlim(1, 1);

        McpServerHandlers handlers = new()
        {
            ListResourcesHandler = async (_, ct) =>
                await McpResourceSet.ListAsync(await toolSet.CreateIterationAsync(sessionContext, ct), ct),
            ReadResourceHandler = async (request, ct) =>
            {
                // Shares the same semaphore as tool calls, so a resource read never overlaps a
                // tool call.
                await toolCallLock.WaitAsync(ct);
                try
                {
                    var uri = request.Params?.Uri;
                    var context = await toolSet.CreateIterationAsync(sessionContext, ct);
                    return await McpResourceSet.ReadAsync(uri, context, ct);
                }
                finally
                {
                    toolCallLock.Release();
                }
            },
            ListToolsHandler = async (_, ct) => new ListToolsResult
            {
                Tools = await toolSet.ListAsync(sessionContext, ct)
            },
            CallToolHandler = async (request, ct) =>
            {
                await toolCallLock.WaitAsync(ct);
                try
                {
                    // A missing Params object throws here and is turned into an error result by
                    // the catch below.
                    var parameters = request.Params ?? throw new InvalidOperationException("Tool call parameters are required.");
                    var iteration = await toolSet.CreateIterationAsync(sessionContext, ct);
                    var tools = iteration.Tools;
                    // The requested name is normalized so that the ordinal == comparison below
                    // matches the iteration's tool names.
                    var toolName = ToolName.Normalize(parameters.Name);
                    var match = tools.FirstOrDefault(candidate => candidate.Name == toolName);
                    if (match is null)
                        throw new InvalidOperationException($"Unknown tool '{parameters.Name}'.");
                    // Absent arguments are serialized as an empty JSON object rather than null.
                    var arguments = JsonSerializer.SerializeToElement(
                        parameters.Arguments ?? new Dictionary<string, JsonElement>());
                    var context = new ToolCallContext(
                        iteration,
                        request.JsonRpcRequest.Id.ToString() ?? "",
                        match.Name,
                        arguments,
                        []);
                    var contentBlocks = await invokeToolAsync(match, context, toolSet.ToolMiddleware, ct);
                    // The result counts as an error when the context says so or when any text
                    // block starts with "Error:" after leading whitespace; for example "  Error:
                    // timeout" matches, but "error: timeout" does not, because the comparison is
                    // ordinal.
                    var isError = context.IsError || contentBlocks.OfType<ContentBlock.Text>()
                        .Any(block => block.Value.TrimStart().StartsWith("Error:", StringComparison.Ordinal));

                    return new CallToolResult
                    {
                        Content = contentBlocks.Select(convertContentBlock).ToList(),
                        IsError = isError
                    };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Rethrown only when this request's own token was cancelled; other
                    // cancellations fall through to the error result below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures are returned as error content rather than protocol errors, so the
                    // client sees the message text.
                    return new CallToolResult
                    {
                        Content = [new TextContentBlock { Text = "Error: " + ToolError.Describe(ex) }],
                        IsError = true
                    };
                }
                finally
                {
                    // Released in finally on every path, including the rethrow.
                    toolCallLock.Release();
                }
            }
        };

        // Tools are always advertised, and resources only when the tool set has at least one
        // resource provider.
        McpServerOptions options = new()
        {
            ServerInfo = new Implementation { Name = "opentap-tools", Version = "1.0.0" },
            Capabilities = new ServerCapabilities
            {
                Tools = new ToolsCapability(),
                Resources = toolSet.ResourceProviders.Count > 0
                    ? new ResourcesCapability { Subscribe = false, ListChanged = false }
                    : null
            },
            Handlers = handlers
        };

        var pid = Process.GetCurrentProcess().Id;
        try
        {
            await RunHttpAsync(options, port =>
            {
                // Runs through the started callback, after the listener has started and before any
                // request is served, so the registered port is already accepting.
                McpSessionRegistry.Current.Register(pid, new Session { Name = name, McpPort = port });
                Log.Debug(log, $"MCP server started at http://127.0.0.1:{port}/mcp");
            }, cancellationToken);
        }
        finally
        {
            // Runs even if RunHttpAsync throws, including before started was called.
            McpSessionRegistry.Current.Unregister(pid);
        }
    }

    /// <summary>
    /// Runs an MCP server over Streamable HTTP on a random localhost port. Calls <paramref name="started"/>
    /// with the selected port before serving requests. Resolves when <paramref name="cancellationToken"/>
    /// is cancelled or a fatal error occurs.
    /// </summary>
    public static async Task RunHttpAsync(
        McpServerOptions options,
        Action<int> started,
        CancellationToken cancellationToken)
    {
        // Pick a free loopback port up front; HttpListener needs an explicit port.
        int port;
        // Port 0 lets the OS choose a free port; the probe is released at the end of the using
        // block so HttpListener can bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        // Stateless mode handles each POST on its own without a server-side session.
        var transport = new StreamableHttpServerTransport { Stateless = true };
        await using var server = ModelContextProtocol.Server.McpServer.Create(transport, options);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/mcp/");
        listener.Start();

        started(port);

        // The server loop is started before accepting requests and is awaited in the finally.
        var serverTask = server.RunAsync(cancellationToken);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // WaitAsync lets cancellation end the wait for the next request; the resulting
                // OperationCanceledException is caught below.
                var context = await listener.GetContextAsync().WaitAsync(cancellationToken);

                // Any method other than POST gets 405, and the loop keeps accepting.
                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    context.Response.Close();
                    continue;
                }

                try
                {
                    var message = await JsonSerializer.DeserializeAsync(
                        context.Request.InputStream,
                        McpJsonUtilities.DefaultOptions.GetTypeInfo(typeof(JsonRpcMessage)),
                        cancellationToken) as JsonRpcMessage;
                    // A JSON null body gets 400; malformed JSON throws out of the loop and ends
                    // RunHttpAsync after the finally block runs.
                    if (message is null)
                    {
                        context.Response.StatusCode = 400;
                        continue;
                    }

                    // The content type is set before the transport starts writing to the output
                    // stream.
                    context.Response.ContentType = "text/event-stream";
                    var accepted = await transport.HandlePostRequestAsync(
                        message,
                        context.Response.OutputStream,
                        cancellationToken);
                    // A false result from the transport is answered with status 202.
                    if (!accepted)
                        context.Response.StatusCode = 202;
                }
                finally
                {
                    // Closes the response on every path, including the 400 case.
                    context.Response.Close();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // The listener is stopped before the server task is awaited, so no new requests arrive
            // while it finishes.
            listener.Stop();
            await serverTask;
        }
    }

    /// <summary>
    /// Wraps the middleware from last to first, so middleware[0] runs first; for [A, B] the call
    /// order is A, then B, then the tool. The innermost step invokes the tool only when no
    /// middleware has set Result, which lets a middleware answer the call itself.
    /// </summary>
    internal static async Task<IReadOnlyList<ContentBlock>> invokeToolAsync(
        ResolvedTool tool,
        ToolCallContext context,
        IReadOnlyList<IToolMiddleware> middleware,
        CancellationToken ct)
    {
        ToolCallDelegate next = async (callContext, cancellationToken) =>
        {
            if (callContext.Result is null)
                callContext.Result = await tool.InvokeAsync(callContext, cancellationToken);
        };

        for (var index = middleware.Count - 1; index >= 0; index--)
        {
            // Copied to locals so that each lambda captures its own inner step instead of the
            // variable being reassigned on the next pass.
            var current = next;
            var currentMiddleware = middleware[index];
            next = (callContext, cancellationToken) => currentMiddleware.InvokeAsync(callContext, current, cancellationToken);
        }

        await next(context, ct);
        // If the chain ends without a result, for example because a middleware never called next,
        // an error text block is returned.
        return context.Result ?? [new ContentBlock.Text("Error: Tool middleware completed without producing a result.")];
    }

    /// <summary>
    /// Gathers the providers' tools into the session catalog, then runs iteration middleware around
    /// a final step that resolves overrides on whatever tool list the middleware passes down.
    /// </summary>
    internal static async Task<IterationContext> createIterationAsync(
        SessionContext sessionContext,
        IReadOnlyList<IToolProvider> providers,
        IReadOnlyList<IIterationMiddleware> middleware,
        CancellationToken ct,
        IReadOnlyList<IResourceProvider>? resourceProviders = null)
    {
        var iteration = new IterationContext([], [], sessionContext, resourceProviders) { IsMcpRequest = true };
        await sessionContext.ToolCatalog.GatherAsync(providers, iteration, ct);
        iteration.Tools = sessionContext.ToolCatalog.AvailableTools;

        IterationDelegate next = (context, _) =>
        {
            context.Tools = sessionContext.ToolCatalog.ResolveOverrides(context.Tools);
            return Task.CompletedTask;
        };
        for (var index = middleware.Count - 1; index >= 0; index--)
        {
            var current = next;
            var currentMiddleware = middleware[index];
            next = (context, cancellationToken) => currentMiddleware.InvokeAsync(context, current, cancellationToken);
        }
        await next(iteration, ct);
        return iteration;
    }

    /// <summary>
    /// Only text blocks map directly; any other block type becomes text from its ToString, or empty
    /// text if that returns null.
    /// </summary>
    static ModelContextProtocol.Protocol.ContentBlock convertContentBlock(OpenTap.Ai.Models.ContentBlock block)
    {
        return block switch
        {
            OpenTap.Ai.Models.ContentBlock.Text t => new TextContentBlock { Text = t.Value },
            _ => new TextContentBlock { Text = block.ToString() ?? "" }
        };
    }

}
