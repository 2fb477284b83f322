/*
 * Implements the "mcp start" command: it chooses a target from the argument and the registry's
 * running sessions, then serves an MCP server over stdio or HTTP that routes tools and resources
 * to an attached session or to one launched on demand. Resolve decides between attaching,
 * launching, printing usage and failing. The attach and launch paths both build a
 * ForwardedMcpSession and hand it to ServeRoutedAsync. That method pairs the session with a
 * headless context-free session unless the target is itself the headless type, and CreateHandlers
 * maps MCP requests onto the resulting RoutedMcpSession. Launchers are found by type reflection
 * and bound to the process command line each time they are needed.
 */
using System.Diagnostics;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using OpenTap.Cli;
using McpResource = ModelContextProtocol.Protocol.Resource;
using McpSdkServer = ModelContextProtocol.Server.McpServer;

namespace OpenTap.Ai.Mcp;

[Display("start", Description: "Start or attach to a MCP session and forward its MCP tools.", Group: "mcp", Order: -10000)]
public class McpStartAction : ICliAction
{
    static readonly TraceSource log = Log.CreateSource(nameof(McpStartAction));

    [UnnamedCommandLineArgument("type", Description = "Session type to start or attach to, or PID of a running session")]
    public string Type { get; set; } = "";

    [CommandLineArgument("transport", Description = "Forwarding transport: http or stdio")]
    public string Transport { get; set; } = "stdio";

    /// <summary>
    /// Blocks on the async path and turns any exception into exit code 1, logging only its message.
    /// Failures from transport parsing, launcher lookup or connecting therefore all end the command
    /// the same way.
    /// </summary>
    public int Execute(CancellationToken cancellationToken)
    {
        try
        {
            return RunAsync(cancellationToken).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            log.Error(exception.Message);
            return 1;
        }
    }

    async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        // The transport is parsed before anything else, so a bad value fails before any session is
        // looked up or launched.
        var transport = ParseTransport(Transport);
        var sessions = McpSessionRegistry.Current.ListSessions();
        switch (Resolve(Type, sessions))
        {
            case McpStartTarget.Attach attach:
                // For stdio forwarding, console logging is suppressed for the whole attach, since
                // the stdio transport carries protocol messages on the console streams. For HTTP
                // the using gets null, which C# accepts as a no-op.
                using (transport == McpForwardTransport.Stdio ? new ConsoleLogSuppression() : null)
                {
                    log.Info($"Attaching to {attach.Session.Name} session (PID {attach.Pid})...");
                    var connection = await ConnectAsync(attach.Pid, attach.Session, cancellationToken);
                    // The tool list is read once from the attached session at startup and shared
                    // by the forwarded session and the router.
                    var tools = (await connection.Client.ListToolsAsync(cancellationToken: cancellationToken)).Select(tool => tool.ProtocolTool).ToList();
                    // A relaunch delegate is supplied only when the session was matched by type
                    // name. Attaching by PID, or defaulting to the single running session, leaves
                    // Type null and so passes no delegate.
                    ForwardedMcpSession? session = new(McpSessionRegistry.Current, attach.Session.Name, tools,
                        attach.Type is null ? null : _ => LaunchAsync(FindLauncher(attach.Type), _), connection,
                        ConnectAsync, cancellationToken);
                    try { await ServeRoutedAsync(attach.Session.Name, session, tools, transport, cancellationToken); }
                    finally { if (session is not null) await session.DisposeAsync(); }
                }
                return 0;
            case McpStartTarget.Launch launch:
                await ForwardOnDemandAsync(FindLauncher(launch.Type), transport, cancellationToken);
                return 0;
            case McpStartTarget.Usage usage:
                if (usage.Error is not null) log.Error(usage.Error);
                PrintUsage(sessions);
                return usage.Error is null ? 0 : 1;
            case McpStartTarget.Failure failure:
                log.Error(failure.Error);
                return 1;
            default:
                throw new InvalidOperationException("Unhandled start target.");
        }
    }

    /// <summary>
    /// An empty argument attaches to the only running session, shows plain usage when none are
    /// running, and shows usage with an error when several are. A numeric argument is always a PID
    /// and fails unless exactly one session has it. Any other argument is a case-insensitive
    /// session name: no match launches, one match attaches and keeps the type, and several matches
    /// fail. For example, with sessions at PIDs 7 and 42, "42" attaches to 42, while "foo" with no
    /// session named foo returns Launch.
    /// </summary>
    internal static McpStartTarget Resolve(string argument, IReadOnlyList<(int Pid, Session Session)> sessions)
    {
        if (string.IsNullOrWhiteSpace(argument))
            return sessions.Count switch
            {
                0 => new McpStartTarget.Usage(null),
                1 => new McpStartTarget.Attach(sessions[0].Pid, sessions[0].Session),
                _ => new McpStartTarget.Usage("Multiple MCP sessions are running. Specify a session type or PID.")
            };
        if (int.TryParse(argument, out var pid))
        {
            var matches = sessions.Where(candidate => candidate.Pid == pid).ToList();
            return matches.Count is 1
                ? new McpStartTarget.Attach(pid, matches[0].Session)
                : new McpStartTarget.Failure($"No running MCP session found with PID {pid}.");
        }

        var byType = sessions.Where(candidate => string.Equals(candidate.Session.Name, argument, StringComparison.OrdinalIgnoreCase)).ToList();
        return byType.Count switch
        {
            0 => new McpStartTarget.Launch(argument),
            1 => new McpStartTarget.Attach(byType[0].Pid, byType[0].Session, argument),
            _ => new McpStartTarget.Failure($"Multiple '{argument}' sessions are running. Specify a PID (see 'tap mcp list')."),
        };
    }

    /// <summary>
    /// A fresh set of launcher instances is created on every call, each bound to this command
    /// line's arguments. Only derived types that can be instantiated are included.
    /// </summary>
    static List<IMcpSessionLauncher> CreateLaunchers() => TypeData.GetDerivedTypes<IMcpSessionLauncher>()
        .Where(type => type.CanCreateInstance)
        .Select(type => (IMcpSessionLauncher)type.CreateInstance())
        .Select(launcher => { CommandLineBinder.Bind(launcher, Environment.GetCommandLineArgs().Skip(1)); return launcher; })
        .ToList();

    /// <summary>
    /// The first launcher whose Name matches case-insensitively wins. Otherwise the error lists the
    /// installed names in sorted order, or says that none are installed.
    /// </summary>
    static IMcpSessionLauncher FindLauncher(string type)
    {
        var launchers = CreateLaunchers();
        var launcher = launchers.FirstOrDefault(candidate => string.Equals(candidate.Name, type, StringComparison.OrdinalIgnoreCase));
        if (launcher is not null)
            return launcher;

        var available = launchers.Select(candidate => candidate.Name).OrderBy(name => name).ToList();
        throw new InvalidOperationException(available.Count is 0 ? "No MCP session types are installed." : $"Unknown session type '{type}'. Available types: {string.Join(", ", available)}.");
    }

    /// <summary>
    /// Logs installed types sorted by name, then running sessions sorted by PID, and always ends
    /// with the start hint.
    /// </summary>
    static void PrintUsage(IReadOnlyList<(int Pid, Session Session)> sessions)
    {
        var available = CreateLaunchers().Select(candidate => candidate.Name).OrderBy(name => name).ToList();
        if (available.Count is 0)
            log.Info("No MCP session types are installed.");
        else
        {
            log.Info("Available MCP session types:");
            foreach (var name in available)
                log.Info("  " + name);
        }

        if (sessions.Count > 0)
        {
            log.Info("Running MCP sessions:");
            foreach (var (pid, session) in sessions.OrderBy(candidate => candidate.Pid))
                log.Info($"  {pid}: {session.Name}");
        }

        log.Info("Start with: tap mcp start <type|pid>");
    }

    /// <summary>
    /// Lists tools and resources locally from a context-free tool set rooted at the current
    /// directory, so the client can see them before any session exists. The forwarded session then
    /// gets only the launch delegate and no attached connection.
    /// </summary>
    static async Task ForwardOnDemandAsync(IMcpSessionLauncher launcher, McpForwardTransport transport, CancellationToken cancellationToken)
    {
        using (transport == McpForwardTransport.Stdio ? new ConsoleLogSuppression() : null)
        {
            List<ModelContextProtocol.Protocol.Tool> localTools;
            IList<McpResource> localResources;
            // The tool set and context are disposed as soon as the lists are captured, so only the
            // tool and resource lists outlive this block.
            using (var toolSet = new McpToolSet(contextFreeHost: true))
            {
                using var context = new OpenTap.Ai.SessionContext(Environment.CurrentDirectory);
                localTools = await toolSet.ListAsync(context, cancellationToken);
                var providerSet = await toolSet.CreateIterationAsync(context, cancellationToken);
                localResources = (await McpResourceSet.ListAsync(providerSet, cancellationToken)).Resources;
            }

            ForwardedMcpSession? session = new(McpSessionRegistry.Current, launcher.Name, localTools,
                ct => LaunchAsync(launcher, ct), attached: null, resources: localResources, connect: ConnectAsync,
                lifetime: cancellationToken);
            try { await ServeRoutedAsync(launcher.Name, session, localTools, transport, cancellationToken); }
            finally { if (session is not null) await session.DisposeAsync(); }
        }
    }

    static async Task ServeRoutedAsync(string name, ForwardedMcpSession application, IReadOnlyList<ModelContextProtocol.Protocol.Tool> tools,
        McpForwardTransport transport, CancellationToken ct)
    {
        // Exactly one launcher must be a context-free host. SingleOrDefault throws if there are
        // several, and the null fallback throws if there are none.
        var launcher = CreateLaunchers().SingleOrDefault(candidate => candidate.IsContextFreeHost)
            ?? throw new InvalidOperationException("No headless MCP session launcher is installed.");
        var isHeadlessTarget = string.Equals(name, launcher.Name, StringComparison.OrdinalIgnoreCase);
        List<string> schemes;
        using (var providerSet = new McpToolSet(true))
        {
            // A headless target exposes every resource provider's scheme. Any other target exposes
            // only the schemes of providers marked ContextFree.
            schemes = providerSet.ResourceProviders
                .Where(provider => isHeadlessTarget || TypeData.GetTypeData(provider).GetAttribute<ContextFreeAttribute>() is not null)
                .Select(provider => provider.Scheme).ToList();
        }

        // When the target is the headless type, the same session fills both roles of
        // RoutedMcpSession, so no second session is started.
        if (isHeadlessTarget)
        {
            await application.StartAsync(ct);
            await ServeAsync(name, CreateHandlers(new RoutedMcpSession(application, application, tools, schemes)), transport, ct);
            return;
        }

        // Otherwise a separate headless session is started before serving, and the finally block
        // disposes it however serving ends.
        ForwardedMcpSession? headless = new(McpSessionRegistry.Current, launcher.Name, tools, ct => LaunchAsync(launcher, ct),
            attached: null, connect: ConnectAsync, lifetime: ct);
        try
        {
            await headless.StartAsync(ct);
            var session = new RoutedMcpSession(application, headless, tools, schemes);
            await ServeAsync(name, CreateHandlers(session), transport, ct);
        }
        finally { if (headless is not null) await headless.DisposeAsync(); }
    }

    /// <summary>
    /// A resource read with no URI is answered with an InvalidParams protocol error.
    /// </summary>
    static McpServerHandlers CreateHandlers(RoutedMcpSession session) => new()
    {
        ListResourcesHandler = async (_, ct) => await session.ListResourcesAsync(ct),
        ReadResourceHandler = async (request, ct) => await session.ReadResourceAsync(
            request.Params?.Uri ?? throw new McpProtocolException("Resource URI is required.", McpErrorCode.InvalidParams), ct),
        ListToolsHandler = async (_, ct) => new() { Tools = await session.ListToolsAsync(ct) },
        CallToolHandler = async (request, ct) =>
        {
            var parameters = request.Params ?? throw new InvalidOperationException("Tool call parameters are required.");
            CallToolResult result;
            try
            {
                result = await session.CallToolAsync(parameters.Name, ToArguments(parameters), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                result = new() { Content = [new TextContentBlock { Text = "Error: " + OpenTap.Ai.Models.ToolError.Describe(ex) }], IsError = true };
            }

            // After every call, a pending tool-list change is consumed and the client is notified.
            // Notification failures other than cancellation are only logged at debug level, so the
            // tool result is still returned.
            if (session.TakeToolListChanged())
            {
                try { await request.Server.SendNotificationAsync(NotificationMethods.ToolListChangedNotification, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.Debug("Could not notify the client of changed tools: " + ex.Message); }
            }

            return result;
        }
    };

    /// <summary>
    /// Records the PIDs already registered, runs the launcher on a worker thread, and polls the
    /// registry every 100 ms for a new PID whose session name matches the launcher. Polling stops
    /// when a match is found, the launcher task completes, or cancellation is requested.
    /// </summary>
    static async Task<ForwardedMcpSession.Connection> LaunchAsync(IMcpSessionLauncher launcher, CancellationToken cancellationToken)
    {
        var registry = McpSessionRegistry.Current;
        registry.Refresh();
        var before = registry.ListSessions().Select(session => session.Pid).ToHashSet();

        log.Info("Starting " + launcher.Name + " session...");
        var launch = Task.Run(() => launcher.Execute(cancellationToken), cancellationToken);
        var launched = default((int Pid, Session? Session));
        while (!cancellationToken.IsCancellationRequested && !launch.IsCompleted)
        {
            registry.Refresh();
            launched = registry.ListSessions()
                .FirstOrDefault(candidate => !before.Contains(candidate.Pid) &&
                    string.Equals(candidate.Session.Name, launcher.Name, StringComparison.OrdinalIgnoreCase));
            if (launched.Session is not null)
                break;
            await Task.Delay(100, cancellationToken);
        }

        // This final check catches a launcher that registered its session and then returned
        // between two polls.
        if (launched.Session is null)
        {
            registry.Refresh();
            launched = registry.ListSessions().FirstOrDefault(candidate => !before.Contains(candidate.Pid) &&
                string.Equals(candidate.Session.Name, launcher.Name, StringComparison.OrdinalIgnoreCase));
        }
        // If there is still no session, awaiting the launch task supplies its exit code for the
        // error message.
        if (launched.Session is null)
        {
            var exitCode = await launch;
            throw new InvalidOperationException($"Session launcher exited with code {exitCode} before registering a session.");
        }

        return await ConnectAsync(launched.Pid, launched.Session, cancellationToken);
    }

    static async Task<ForwardedMcpSession.Connection> ConnectAsync(int pid, Session session, CancellationToken cancellationToken)
    {
        var client = await McpClient.CreateAsync(new HttpClientTransport(new()
        {
            Name = session.Name,
            Endpoint = new Uri($"http://127.0.0.1:{session.McpPort}/mcp"),
        }), cancellationToken: cancellationToken);
        return new(pid, session, client);
    }

    /// <summary>
    /// Null arguments stay null. Otherwise each argument value is boxed as object under its
    /// original key.
    /// </summary>
    static IReadOnlyDictionary<string, object?>? ToArguments(CallToolRequestParams parameters) =>
        parameters.Arguments?.ToDictionary(argument => argument.Key, argument => (object?)argument.Value);

    static async Task ServeAsync(string name, McpServerHandlers handlers, McpForwardTransport transport, CancellationToken cancellationToken)
    {
        // Tool list-change notifications are advertised to match the notification sent by
        // CallToolHandler. Resources are offered without subscriptions or list-change
        // notifications.
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = name, Version = "1.0.0" },
            Capabilities = new()
            {
                Tools = new() { ListChanged = true },
                Resources = new() { Subscribe = false, ListChanged = false },
            },
            Handlers = handlers,
        };
        if (transport is McpForwardTransport.Http)
        {
            // The HTTP host reports its port through the callback, which logs the forwarding URL.
            await McpHost.RunHttpAsync(options, port => log.Info($"Forwarding '{name}' tools at http://127.0.0.1:{port}/mcp"), cancellationToken);
            return;
        }

        // The server is disposed before the transport it was created on, and both are disposed
        // even when RunAsync throws.
        using (new ConsoleLogSuppression())
        {
            var serverTransport = new StdioServerTransport(options);
            try
            {
                var server = McpSdkServer.Create(serverTransport, options);
                try
                {
                    await server.RunAsync(cancellationToken);
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }
            finally
            {
                await serverTransport.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Matching is case-insensitive. Any other value throws, and Execute reports that as exit code
    /// 1.
    /// </summary>
    static McpForwardTransport ParseTransport(string transport)
    {
        if (transport.Equals("http", StringComparison.OrdinalIgnoreCase))
            return McpForwardTransport.Http;
        if (transport.Equals("stdio", StringComparison.OrdinalIgnoreCase))
            return McpForwardTransport.Stdio;

        throw new ArgumentException($"Unknown transport '{transport}'. Expected http or stdio.");
    }
}
