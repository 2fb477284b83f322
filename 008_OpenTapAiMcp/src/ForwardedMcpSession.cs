/*
 * Forwards MCP tool calls and resource requests from a proxy to a TAP session process chosen by
 * name, with every request awaiting one shared connection task. That connection is either passed
 * in already attached, or opened lazily through the registry, which decides whether to attach to a
 * running session or launch one. When a request fails and the serving process has exited or is
 * marked restarting, the session switches to a newer process with the same name and retries once.
 * Tool and resource lists are cached so that listing still answers while the target is away, and
 * changes to tool names are flagged for the caller to collect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using OpenTap.Ai.Models;
using McpResource = ModelContextProtocol.Protocol.Resource;

namespace OpenTap.Ai.Mcp;

/// <summary>Opens, caches and recovers a forwarding proxy's client to a named TAP session.</summary>
internal sealed class ForwardedMcpSession(
    McpSessionRegistry registry,
    string name,
    IReadOnlyList<Tool> tools,
    Func<CancellationToken, Task<ForwardedMcpSession.Connection>>? launch,
    ForwardedMcpSession.Connection? attached,
    Func<int, Session, CancellationToken, Task<ForwardedMcpSession.Connection>> connect,
    CancellationToken lifetime,
    IList<McpResource>? resources = null) : IAsyncDisposable
{
    private readonly Lock lockObj = new();
    private IReadOnlyList<Tool>? tools = tools;
    private IList<McpResource> resources = resources ?? [];
    /// <summary>
    /// Shared by all callers, so concurrent requests await one open or recovery. An attached
    /// connection starts out as an already completed task.
    /// </summary>
    private Task<Connection>? connecting = attached is null
        ? null
        : Task.FromResult(attached);
    /// <summary>
    /// Process ids seen at the last successful connect. FindReplacementAsync skips these, so a
    /// replacement must be a process that appeared afterwards. Without an attached connection it
    /// starts empty and is filled by OpenAsync.
    /// </summary>
    private HashSet<int> earlierSessions = attached is null
        ? []
        : registry.ListSessions().Select(session => session.Pid).ToHashSet();
    /// <summary>
    /// Set to 1 when the set of tool names changed or a refresh failed. TakeToolListChanged reads
    /// and clears it atomically.
    /// </summary>
    private int toolListChanged;
    private bool hasConnected = attached is not null;

    public bool HasConnected
    {
        get
        {
            using var scope = lockObj.EnterScope();
            return hasConnected;
        }
    }

    /// <summary>Attaches or launches the target and completes when it is ready.</summary>
    public Task StartAsync(CancellationToken ct) => GetConnectionAsync().WaitAsync(ct);

    /// <summary>
    /// Reports whether the target's list of tools changed since the last call.
    /// <para>This reports changes already seen rather than watching for new changes.</para>
    /// </summary>
    public bool TakeToolListChanged() => Interlocked.Exchange(ref this.toolListChanged, 0) == 1;

    /// <summary>Returns the target's tools, falling back to the last known list when it is unreachable.</summary>
    public async ValueTask<IList<Tool>> ListToolsAsync(CancellationToken ct)
    {
        Task<Connection>? current;
        using (lockObj.EnterScope())
            current = this.connecting;
        // Only an already open connection is queried, so listing never starts an open or a launch.
        // Before any connect, the tools given to the constructor are returned.
        if (current is { IsCompletedSuccessfully: true })
        {
            // Errors are swallowed only when the process is gone. A failure from a live target
            // that is not restarting reaches the caller.
            try
            {
                var result = (await current.Result.Client.ListToolsAsync(cancellationToken: ct))
                    .Select(tool => tool.ProtocolTool).ToList();
                using (lockObj.EnterScope()) this.tools = result;
            }
            catch (Exception) when (!ct.IsCancellationRequested && IsGone(current.Result.Pid))
            {
                // The serving target went away at run time: list its last-seen
                // tools without blocking the caller on recovery.
            }
        }

        using (lockObj.EnterScope())
            return this.tools!.ToList();
    }

    /// <summary>Forwards a call to the target, recovering once when it restarted.</summary>
    public async ValueTask<CallToolResult> CallToolAsync(string toolName, IReadOnlyDictionary<string, object?>? arguments, CancellationToken ct)
    {
        Connection connection;
        // A failure to open becomes an error result for the client, but cancellation requested by
        // this caller propagates. A faulted open is retried on a later call only when a launcher
        // exists; see GetConnectionAsync.
        try
        {
            connection = await GetConnectionAsync().WaitAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return Error(ToolError.Describe(e));
        }

        try
        {
            return await connection.Client.CallToolAsync(toolName, arguments, cancellationToken: ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested && this.IsGone(connection.Pid))
        {
            // Recovery happens once per call. Errors from the retried call below propagate instead
            // of starting another recovery.
            Connection next;
            try
            {
                next = await RecoverAsync(connection).WaitAsync(ct);
            }
            catch (Exception recoverError) when (recoverError is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return Error(ToolError.Describe(recoverError));
            }
            return await next.Client.CallToolAsync(toolName, arguments, cancellationToken: ct);
        }
    }

    /// <summary>Returns the target's resources, falling back to the last known list when it is unreachable.</summary>
    public async Task<ListResourcesResult> ListResourcesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Task<Connection>? current;
        using (lockObj.EnterScope()) current = connecting;
        if (current is { IsCompletedSuccessfully: true })
        {
            try
            {
                var client = current.Result.Client;
                // A target that does not advertise the resources capability yields an empty list
                // instead of being sent a request.
                var result = client.ServerCapabilities.Resources is null
                    ? []
                    : (await client.ListResourcesAsync(cancellationToken: ct)).Select(resource => resource.ProtocolResource).ToList();
                using (lockObj.EnterScope()) this.resources = result;
            }
            catch (Exception) when (!ct.IsCancellationRequested && IsGone(current.Result.Pid))
            { }
        }
        using (lockObj.EnterScope())
            return new ListResourcesResult { Resources = this.resources.ToList() };
    }

    public Task<ReadResourceResult> ReadResourceAsync(string uri, CancellationToken ct) =>
        ForwardResourceAsync(async (client, token) => await client.ReadResourceAsync(uri, cancellationToken: token), ct);

    /// <summary>
    /// Unlike CallToolAsync, failures to open or recover surface as exceptions rather than an error
    /// result. The request is replayed once on the replacement.
    /// </summary>
    private async Task<T> ForwardResourceAsync<T>(Func<McpClient, CancellationToken, Task<T>> request, CancellationToken ct)
    {
        var connection = await GetConnectionAsync().WaitAsync(ct);
        try
        {
            return await request(connection.Client, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested && IsGone(connection.Pid))
        {
            var next = await RecoverAsync(connection).WaitAsync(ct);
            return await request(next.Client, ct);
        }
    }

    private static CallToolResult Error(string message) => new()
    {
        Content = [new TextContentBlock { Text = $"Error: {message}" }],
        IsError = true,
    };

    private Task<Connection> GetConnectionAsync()
    {
        using var scope = lockObj.EnterScope();
        // Reopens only after a faulted or canceled open, and only when there is a launcher.
        // Without one, a missing connection becomes a faulted task that is kept, so every later
        // call reports the session as ended. A successful connection stays cached until
        // RecoverAsync replaces it.
        if (connecting is null || launch is not null && (connecting.IsFaulted || connecting.IsCanceled))
            connecting = launch is null
                ? Task.FromException<Connection>(new InvalidOperationException($"The '{name}' session has ended."))
                : OpenAsync();

        return connecting;
    }

    private Task<Connection> RecoverAsync(Connection failed)
    {
        using var scope = lockObj.EnterScope();
        var current = this.connecting;
        // The identity check lets concurrent callers that saw the same dead connection share one
        // replacement. The first caller swaps in ReplaceAsync and later callers get that same task
        // back. A caller holding an older connection simply receives the current task.
        if (current is { IsCompletedSuccessfully: true } && ReferenceEquals(current.Result, failed))
            connecting = ReplaceAsync(failed);
        return connecting!;
    }

    private async Task<Connection> OpenAsync()
    {
        Connection connection;
        // The per-name launch lock serialises opens for this name. The registry is refreshed after
        // the lock is acquired, so the attach-or-launch decision uses current sessions.
        using (await registry.AcquireLaunchLockAsync(name, lifetime))
        {
            registry.Refresh();
            var target = McpStartAction.Resolve(name, registry.ListSessions());
            switch (target)
            {
                case McpStartTarget.Attach attach:
                    connection = await connect(attach.Pid, attach.Session, lifetime);
                    break;
                case McpStartTarget.Launch:
                    connection = await launch(lifetime);
                    break;
                case McpStartTarget.Failure failure:
                    throw new InvalidOperationException(failure.Error);
                default:
                    throw new InvalidOperationException($"Unexpected start target {target}.");
            }
        }

        // Recorded before the tool refresh, so that a later recovery only accepts processes that
        // appear after this connect.
        RememberEarlierSessions();
        await RefreshToolsAsync(connection);
        return connection;
    }

    private async Task<Connection> ReplaceAsync(Connection failed)
    {
        Connection? replacement = null;
        try
        {
            replacement = await FindReplacementAsync(failed);
            return replacement;
        }
        finally
        {
            // The old client is disposed on success and on failure, but not when the search kept
            // the failed connection because its process is still alive.
            if (!ReferenceEquals(replacement, failed))
                await failed.Client.DisposeAsync();
        }
    }

    private async Task<Connection> FindReplacementAsync(Connection failed)
    {
        while (true)
        {
            // Picks a session with the same name, compared case-insensitively, whose pid is
            // neither the failed one nor any pid seen at the last connect. Example:
            // earlierSessions is {100, 200}, the failed pid is 100, and the registry lists 100,
            // 200 and 300 under this name, so 300 is chosen.
            var candidate = registry.ListSessions()
                .FirstOrDefault(candidate => !earlierSessions.Contains(candidate.Pid) &&
                    candidate.Pid != failed.Pid &&
                    string.Equals(candidate.Session.Name, name, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault yields a default entry whose Session is null.
            if (candidate.Session is not null)
            {
                var result = await connect(candidate.Pid, candidate.Session, lifetime);
                RememberEarlierSessions();
                await RefreshToolsAsync(result);
                return result;
            }

            if (!registry.IsRestarting(failed.Pid))
            {
                // A slow response or a transient error is not enough to abandon
                // the current process. If it is alive, keep using it; only wait
                // for replacement evidence after an actual shutdown transition.
                if (IsAlive(failed.Pid)) return failed;
                // A dead process that was not marked restarting is followed by a fresh open under
                // the launch lock. That open may attach to another session or launch a new one.
                if (launch is not null) return await OpenAsync();
                throw new InvalidOperationException($"The '{name}' session has ended.");
            }

            // While the registry reports the old pid as restarting, this polls every 250 ms until
            // a new session appears. Only lifetime cancellation ends the wait; the caller's token
            // only stops the caller from awaiting it.
            await Task.Delay(ReplacementPollInterval, lifetime);
        }
    }

    private void RememberEarlierSessions() => earlierSessions =
        registry.ListSessions().Select(session => session.Pid).ToHashSet();

    private async Task RefreshToolsAsync(Connection connection)
    {
        // Set before listing, so the connection counts as made even if the tool refresh fails.
        using (lockObj.EnterScope()) hasConnected = true;
        try
        {
            var next = (await connection.Client.ListToolsAsync(cancellationToken: lifetime))
                .Select(tool => tool.ProtocolTool).ToList();
            using var scope = lockObj.EnterScope();
            // Only names are compared, as sets, so changes in order or schema do not raise the
            // flag. Example: previous {a, b} and new {b, a} leave it clear, while new {a, b, c}
            // sets it.
            if (!next.Select(tool => tool.Name).ToHashSet(StringComparer.Ordinal).SetEquals(
                    tools!.Select(tool => tool.Name)))
                Interlocked.Exchange(ref this.toolListChanged, 1);
            tools = next;
        }
        catch (Exception) when (!lifetime.IsCancellationRequested)
        {
            // A failed listing keeps the old tools but raises the flag so the caller lists them
            // again.
            Interlocked.Exchange(ref this.toolListChanged, 1);
        }
    }

    /// <summary>
    /// A process counts as gone when the registry marks it restarting, even while it is still
    /// running.
    /// </summary>
    private bool IsGone(int pid) => registry.IsRestarting(pid) || !IsAlive(pid);

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has this pid. Both that and
    /// InvalidOperationException are read as not alive.
    /// </summary>
    private static bool IsAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Disposes only a connection that finished opening; an open still in flight is left as it is.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task<Connection>? current;
        using (lockObj.EnterScope()) current = connecting;
        if (current is { IsCompletedSuccessfully: true })
            await current.Result.Client.DisposeAsync();
    }

    private static readonly TimeSpan ReplacementPollInterval = TimeSpan.FromMilliseconds(250);

    public sealed record Connection(int Pid, Session Session, McpClient Client);
}
