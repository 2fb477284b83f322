using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using OpenTap.Ai.Mcp;

namespace OpenTap.Ai.Mcp
{
    /// <summary>
    /// Maintains the non-sensitive state of each running OpenTAP instance in a shared directory so
    /// the discovery service can enumerate and restart local OpenTAP sessions without external
    /// knowledge about where each one was launched.
    /// </summary>
    public class McpSessionRegistry : IDisposable
    {
        /// <summary>
        /// A file of this name in a PID folder keeps that folder from cleanup while the process
        /// restarts under the same PID.
        /// </summary>
        private const string RestartMarkerFileName = "restarting";
        /// <summary>
        /// Markers older than this are ignored, so a restart that never completes stops protecting
        /// its folder.
        /// </summary>
        private static readonly TimeSpan RestartMarkerLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan LaunchLockPollInterval = TimeSpan.FromMilliseconds(100);
        private readonly string sessionDirectory;
        private readonly Lock lockObj = new();
        private readonly Timer timer;
        private readonly Dictionary<int, Session> sessions = new();

        // Captured at type-init time which is safe because the TAP installation path is known by the time this library is bound to a process.
        // Note that this property is readonly
        /// <summary>Singleton instance scoped to the current OpenTAP installation directory. The caller must <see cref="Dispose"/> of it when done.</summary>
        public static McpSessionRegistry Current { get; } = new();

        /// <summary>Create a registry and begin monitoring sessions under the current OpenTAP installation.</summary>
        public McpSessionRegistry() : this(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location)!)
        {
        }

        /// <summary>Create a registry and begin monitoring sessions under <paramref name="installationDirectory"/>.</summary>
        public McpSessionRegistry(string installationDirectory, TimeSpan? pollingInterval = null)
        {
            sessionDirectory = Path.Combine(installationDirectory, "AI Sessions", "MCP");
            Directory.CreateDirectory(sessionDirectory);
            Poll();
            // The first poll runs synchronously above so the session list is filled before the
            // constructor returns; the timer then repeats at the same interval, two seconds by
            // default.
            timer = new Timer(_ => Poll(), null, pollingInterval ?? TimeSpan.FromSeconds(2),
                pollingInterval ?? TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// Take a process-wide file lock for connecting to a well-known server and creating its
        /// session record, releasing the lock when the returned handle is disposed.
        /// The lock must be taken before checking for a running session, to prevent two callers from
        /// both concluding it doesn't exist, and starting two copies of a singleton server.
        /// </summary>
        public async Task<IDisposable> AcquireLaunchLockAsync(string name, CancellationToken cancellationToken)
        {
            // The name is lowercased so names differing only in case share one lock file.
            string path = Path.Combine(sessionDirectory,
                name.ToLowerInvariant() + ".launch.lock");
            while (true)
            {
                try
                {
                    // Exclusive sharing makes the open stream the lock; a competing open throws
                    // IOException until the holder disposes it.
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    // Retries every 100 milliseconds with no limit; only cancellation ends the
                    // wait, by throwing from Task.Delay.
                    await Task.Delay(LaunchLockPollInterval, cancellationToken);
                }
            }
        }

        /// <summary>Snapshot of all running OpenTAP sessions that this process can see.</summary>
        public List<(int Pid, Session Session)> ListSessions()
        {
            using (lockObj.EnterScope())
                return sessions.Select(kvp => (kvp.Key, kvp.Value)).ToList();
        }

        /// <summary>Re-scan the session directory now, instead of waiting for the next polling interval.</summary>
        public void Refresh()
        {
            Poll();
        }

        /// <summary> Record a running OpenTAP instance, keyed by its OS process ID.</summary>
        public void Register(int pid, Session session)
        {
            using (lockObj.EnterScope())
            {
                // Validation runs before any write, so an invalid session is never written to disk
                // or to the map.
                session.Validate();
                string folder = Path.Combine(sessionDirectory, pid.ToString());
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "session.json"), JsonSerializer.Serialize(session));
                sessions[pid] = session;
            }
        }

        /// <summary>Remove a session entry, e.g. when the OpenTAP instance exits.</summary>
        public void Unregister(int pid)
        {
            using (lockObj.EnterScope())
            {
                string folder = Path.Combine(sessionDirectory, pid.ToString());
                string marker = Path.Combine(folder, RestartMarkerFileName);
                if (File.Exists(marker))
                {
                    // A restart is under way; keep the folder alive so the restarted process can
                    // reuse the PID it inherited from the Connect process.
                    File.Delete(Path.Combine(folder, "session.json"));
                    // Touching the marker restarts its lifetime, giving the restarted process a
                    // full five minutes to register again.
                    File.SetLastWriteTimeUtc(marker, DateTime.UtcNow);
                }
                else if (Directory.Exists(folder))
                {
                    // Without a marker the whole PID folder goes, including any stray files.
                    Directory.Delete(folder, true);
                }
                sessions.Remove(pid);
            }
        }

        /// <summary>
        /// Keep the session entry alive, assuming the caller is restarting its own OpenTAP with
        /// the exact same PID which results in the same session record.
        /// </summary>
        public void MarkRestarting(int pid)
        {
            using (lockObj.EnterScope())
            {
                string folder = Path.Combine(sessionDirectory, pid.ToString());
                Directory.CreateDirectory(folder);
                // An empty file is enough; only its existence and last write time are read.
                File.WriteAllText(Path.Combine(folder, RestartMarkerFileName), "");
            }
        }

        /// <summary>Drop a <see cref="MarkRestarting"/> claim that never resulted in a restart, normally because OpenTAP failed to launch.</summary>
        public void ClearRestarting(int pid)
        {
            using (lockObj.EnterScope())
            {
                string folder = Path.Combine(sessionDirectory, pid.ToString());
                File.Delete(Path.Combine(folder, RestartMarkerFileName));
                // The folder is removed only when empty, so a session record written by the same
                // PID survives.
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
            }
        }

        /// <summary>Whether OpenTAP under this PID left a recent restart marker, normally because it was already shutting down when the callee asked it to restart itself via the <c>restart_session</c> tool.</summary>
        public bool IsRestarting(int pid)
        {
            return IsFreshMarker(Path.Combine(sessionDirectory, pid.ToString(), RestartMarkerFileName));
        }

        private static bool IsFreshMarker(string marker)
        {
            // Freshness uses the file's last write time, compared in UTC against the five minute
            // lifetime.
            return File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < RestartMarkerLifetime;
        }

        private void Poll()
        {
            using (lockObj.EnterScope())
            {
                Dictionary<int, Session> found = new();
                try
                {
                    // Folders whose names are not integers are skipped and never deleted.
                    foreach (var folder in Directory.EnumerateDirectories(sessionDirectory))
                    {
                        if (!int.TryParse(Path.GetFileName(folder), out int pid))
                            continue;
                        try
                        {
                            // The lookup only checks that the PID exists; a reused PID belonging
                            // to another process still counts as alive.
                            using var process = Process.GetProcessById(pid);
                        }
                        catch (ArgumentException)
                        {
                            // Process may not exist or may not be accessible.
                            if (IsFreshMarker(Path.Combine(folder, RestartMarkerFileName)))
                                continue; // the process is being restarted; reuse the folder later

                            // Cleanup is best effort; a folder that cannot be deleted is tried
                            // again on the next poll.
                            try
                            {
                                Directory.Delete(folder, true);
                            }
                            catch (IOException)
                            {
                                // Best-effort cleanup; try again next poll
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // Best-effort cleanup; try again next poll
                            }

                            continue;
                        }

                        try
                        {
                            // A live process whose folder has no readable or valid session.json is
                            // left out of this snapshot but its folder is kept.
                            string json = File.ReadAllText(Path.Combine(folder, "session.json"));
                            var session = JsonSerializer.Deserialize<Session>(json);
                            session?.Validate();
                            if (session != null)
                                found[pid] = session;
                        }
                        catch (IOException)
                        {
                            // Same as above
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Same as above
                        }
                        catch (JsonException)
                        {
                            // Same as above -- the scanner may be reading a file mid-write.
                        }
                        catch (InvalidDataException)
                        {
                            // Same as above -- from Session.Validate.
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // The session directory hasn't been created yet (or was deleted); there are just no sessions.
                }

                // The map is swapped in only after the scan, so removed sessions disappear and
                // readers under the lock see a complete snapshot.
                sessions.Clear();
                foreach (var kvp in found)
                    sessions.Add(kvp.Key, kvp.Value);
            }
        }

        /// <inheritdoc/>
        public void Dispose() => timer.Dispose();
    }

    /// <summary>Non-sensitive state of a single running OpenTAP instance, derived from the <c>--mcp</c> CLI arguments.</summary>
    public class Session
    {
        /// <summary>OpenTAP session name passed to <c>--mcp</c>.</summary>
        [JsonPropertyName("name")]
        public required string Name { get; set; }

        /// <summary>CLI arguments used to launch this OpenTAP instance, captured so the instance can be restarted.</summary>
        [JsonPropertyName("restartArguments")]
        public string? RestartArguments { get; set; }

        /// <summary>Port of the operator-facing MCP server hosted by this OpenTAP instance.</summary>
        [JsonPropertyName("mcpPort")]
        public required int McpPort { get; set; }

        /// <summary>Validate loaded data before exposing it to another process's tools.</summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                throw new InvalidDataException("Session name is required.");
            // Port 0 is accepted; anything outside the 16-bit range is rejected.
            if (McpPort is < 0 or > ushort.MaxValue)
                throw new InvalidDataException("Session MCP port must be between 0 and 65535.");
        }

        /// <inheritdoc/>
        public override string ToString() => $"Name: {Name}, RestartArguments: {RestartArguments}, McpPort: {McpPort}";
    }
}
