/*
 * Keeps one connection record per MCP server in a lock-guarded dictionary, so opening and closing
 * run as background tasks that outlive any single caller. GetConnection creates the record on
 * first request and starts an open attempt bounded by OpenTimeout. WaitUntilOpenedAsync awaits
 * that attempt and turns a failure or a pending close into a ToolException. CloseAsync cancels the
 * open, waits for it to settle, closes the server and only then drops the record, so a later
 * request starts a fresh connection. Dispose blocks until the closes of all current records finish
 * and makes later GetConnection calls throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Mcp;

/// <summary>
/// Owns MCP server connection tasks independently of the models that reference those servers.
/// Servers are kept in a central <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/>
/// so references can be released at any time without orphaning their connections.
/// </summary>
sealed class McpConnectionManager : IDisposable
{
    static readonly TraceSource log = Log.CreateSource("MCP");
    readonly object gate = new();
    /// <summary>
    /// A record stays here from its first GetConnection until its close task removes it, so
    /// requests made while it is closing get the closing record rather than a new one.
    /// </summary>
    readonly Dictionary<McpServer, Connection> connections = [];

    /// <summary>
    /// Read only when a record is created, so changing it affects later connections only.
    /// </summary>
    internal TimeSpan OpenTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private sealed class Connection
    {
        /// <summary>
        /// Set once by CloseAsync; non-null means the connection is closing or closed, and waiters
        /// are rejected.
        /// </summary>
        internal Task? Closing;
        internal readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// The result is null on success or the exception that stopped the open, because the task
        /// body catches open failures instead of faulting.
        /// </summary>
        internal Task<Exception?> Opening = Task.FromResult<Exception?>(null);
    }

    /// <summary>
    /// Starts the background open without waiting; repeated calls reuse the existing record.
    /// </summary>
    public void StartOpening(McpServer server) => GetConnection(server);

    Connection GetConnection(McpServer server)
    {
        Connection connection;
        lock (gate)
        {
            // Checked inside the lock, so no record can be added after Dispose has taken its
            // snapshot of the keys.
            ObjectDisposedException.ThrowIf(disposed, this);
            if (connections.TryGetValue(server, out var existing))
                return existing;

            connection = new Connection();
            connections.Add(server, connection);
            // The timer cancels the open after OpenTimeout (30 seconds by default); the finally
            // below sets it to infinite so it no longer fires once the open has ended.
            connection.Cancellation.CancelAfter(OpenTimeout);
            // Task.Run keeps OpenAsync from running on the caller's thread while the lock is held.
            connection.Opening = Task.Run(async () =>
            {
                try
                {
                    await server.OpenAsync(connection.Cancellation.Token);
                    return null;
                }
                catch (Exception ex)
                {
                    // A failure while the manager is disposed or the connection is closing is not
                    // logged as a warning.
                    if (!disposed && connection.Closing is null)
                    {
                        Log.Warning(log, $"MCP server '{server.Name}' unavailable: {ex.Message}");
                        Log.Debug(log, ex);
                    }
                    // The partly opened server is closed with its errors ignored, so the returned
                    // exception is the open failure.
                    try { await server.CloseAsync(CancellationToken.None); } catch { }
                    return ex;
                }
                finally { connection.Cancellation.CancelAfter(Timeout.InfiniteTimeSpan); }
            });
            return connection;
        }
    }

    public async Task WaitUntilOpenedAsync(McpServer server, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var connection = GetConnection(server);
        // WaitAsync lets this caller stop waiting without cancelling the shared open, which keeps
        // running for other callers.
        var outcome = await connection.Opening.WaitAsync(ct);
        // Checked before the outcome, so a waiter on a closing connection gets "is closing" even
        // when the open succeeded.
        if (connection.Closing is not null)
            throw new ToolException($"MCP server '{server.Name}' is closing.");
        if (outcome is not null)
            throw new ToolException($"MCP server '{server.Name}' unavailable: {outcome.Message}");
    }

    public Task CloseAsync(McpServer server)
    {
        Connection connection;
        lock (gate)
        {
            if (!connections.TryGetValue(server, out connection!))
                return Task.CompletedTask;
            // A repeated close returns the same task, so the server is closed once.
            if (connection.Closing is not null)
                return connection.Closing;
            // Cancelling first makes a pending open stop early instead of running until its
            // timeout.
            connection.Cancellation.Cancel();
            connection.Closing = Task.Run(async () =>
            {
                // Opening never faults, and awaiting it keeps CloseAsync on the server from
                // overlapping OpenAsync.
                await connection.Opening;
                try { await server.CloseAsync(CancellationToken.None); }
                catch (Exception ex) { Log.Debug(log, ex); }
                finally
                {
                    // Removal happens after the server is closed; a GetConnection after this point
                    // starts a new connection.
                    lock (gate)
                        connections.Remove(server);
                    // Disposed only after Opening has finished, because the opening task's finally
                    // still uses this source.
                    connection.Cancellation.Dispose();
                }
            });
            return connection.Closing;
        }
    }

    /// <summary>
    /// Closes the connections of all servers that are not in <paramref name="servers"/>.
    /// </summary>
    public void CloseExcept(IEnumerable<McpServer> servers)
    {
        var retained = servers.ToHashSet();
        lock (gate)
        {
            // Close tasks are started here and not awaited; each finishes in the background.
            foreach (var server in connections.Keys.Where(server => !retained.Contains(server)).ToArray())
                CloseAsync(server);
        }
    }

    bool disposed;
    Task? disposal;

    public void Dispose()
    {
        Task tasks;
        lock (gate)
        {
            if (disposal is null)
            {
                disposed = true;
                disposal = Task.WhenAll(
                    connections.Keys.ToArray().Select(CloseAsync));
            }
            tasks = disposal;
        }
        // Waits outside the lock because each close task takes the lock to remove its record, so
        // waiting inside would deadlock; repeated calls wait on the same task.
        tasks.GetAwaiter().GetResult();
    }
}
