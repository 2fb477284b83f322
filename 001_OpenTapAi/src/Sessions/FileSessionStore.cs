using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OpenTap.Ai.Sessions;

/// <summary>
/// One JSON file per session in a directory. Writes go through a temp-file move, so a crash mid-save
/// never leaves a truncated session behind.
/// </summary>
public sealed class FileSessionStore : ISessionStore
{
    private readonly string _dir;
    public string Directory => _dir;

    private readonly object _writeLock = new();

    public FileSessionStore(string directory)
    {
        _dir = directory;
        System.IO.Directory.CreateDirectory(_dir);
    }

    /// <summary>The product's session folder next to the executing assembly.</summary>
    public static FileSessionStore CreateDefault() =>
        new(Path.Combine(Path.GetFullPath(AppContext.BaseDirectory), "AI Sessions"));

    /// <summary>Time-ordered with a short suffix, so two sessions created in the same millisecond
    /// do not collide.</summary>
    public static string NewId()
    {
        // The digits are fixed width and run from largest unit to smallest, so ordinal string
        // order of ids matches creation order down to the millisecond.
        var time = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfff");
        // The suffix is the first 8 hex characters of a new GUID.
        var rand = Guid.NewGuid().ToString("N").Substring(0, 8);
        return time + "-" + rand;
    }

    /// <summary>
    /// The id becomes part of the file name as given, with ".json" appended.
    /// </summary>
    private string PathFor(string id) => Path.Combine(_dir, id + ".json");

    public SessionState Load(string id)
    {
        var path = PathFor(id);
        if (!File.Exists(path))
            return null;
        try
        {
            // A missing file also yields null, so callers cannot tell absent from unreadable.
            return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(path), SessionJson.Options);
        }
        catch
        {
            // A corrupt or half-written file should not take the store down with it.
            return null;
        }
    }

    public SessionState LoadLatest(string workingDirectory)
    {
        var wanted = Normalize(workingDirectory);
        // Ids sort chronologically, so reading in reverse id order finds the newest session first.
        // When two sessions were saved in the same millisecond the random suffix decides the order
        // arbitrarily, so every session with a chance of winning is checked and the most recently
        // used one is returned.
        var best = default(SessionState);
        foreach (var path in EnumerateSessionFiles().OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
        {
            SessionState state;
            try
            {
                state = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(path), SessionJson.Options);
            }
            catch
            {
                continue;
            }
            // Only a strictly later Updated replaces the current best. On a tie, the session seen
            // first, which has the higher id, is kept.
            if (state is not null && string.Equals(Normalize(state.WorkingDirectory), wanted, StringComparison.Ordinal)
                && (best is null || state.Updated > best.Updated))
            {
                best = state;
            }
        }
        return best;
    }

    public void Save(SessionState state)
    {
        if (string.IsNullOrEmpty(state.Id))
            throw new ArgumentException("SessionState.Id must be set before saving.", nameof(state));

        var path = PathFor(state.Id);
        var json = JsonSerializer.Serialize(state, SessionJson.Options);
        // The lock orders writes and deletes within this instance only. Serialization happens
        // before it, so the lock is held just for file I/O.
        lock (_writeLock)
        {
            // The directory can disappear while the tool runs, and a process can call Save without
            // ever having listed or loaded a session.
            System.IO.Directory.CreateDirectory(_dir);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            // The temporary file carries the same content, so it is restricted too.
            TryRestrictPermissions(tmp);
            // Overwrite replaces the previous version of the session in one move.
            File.Move(tmp, path, overwrite: true);
            TryRestrictPermissions(path);
        }
    }

    public IReadOnlyList<SessionSummary> List(string workingDirectory = null)
    {
        // A null filter lists every session. An empty string normalizes to "" and so matches only
        // sessions without a working directory.
        var wanted = workingDirectory == null ? null : Normalize(workingDirectory);
        var summaries = new List<SessionSummary>();
        foreach (var path in EnumerateSessionFiles())
        {
            SessionState state;
            try
            {
                state = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(path), SessionJson.Options);
            }
            catch
            {
                // An unreadable file is skipped rather than failing the whole listing.
                continue;
            }
            if (state is null)
                continue;
            if (wanted != null && !string.Equals(Normalize(state.WorkingDirectory), wanted, StringComparison.Ordinal))
                continue;
            summaries.Add(new SessionSummary
            {
                Id = state.Id,
                Created = state.Created,
                Updated = state.Updated,
                WorkingDirectory = state.WorkingDirectory,
                Provider = state.Provider,
                Model = state.Model,
                MessageCount = state.Messages.Count,
                Summary = state.Summary
            });
        }
        // Most recently updated first, regardless of file enumeration order.
        return summaries.OrderByDescending(s => s.Updated).ToList();
    }

    public void Delete(string id)
    {
        var path = PathFor(id);
        lock (_writeLock)
        {
            // Deleting an id that has no file does nothing.
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private IEnumerable<string> EnumerateSessionFiles() =>
        // A deleted directory is an empty store, not a failure: Save recreates it.
        System.IO.Directory.Exists(_dir) ? System.IO.Directory.EnumerateFiles(_dir, "*.json") : [];

    private static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "";
        // If GetFullPath throws, the raw path is compared instead. Trimming the trailing separator
        // makes "dir/" and "dir" equal, while the ordinal comparison still treats case differences
        // as distinct.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch { return path; }
    }

    // A session file carries the whole conversation: anything the user pasted and any secret a tool
    // was handed, parameters and output both. On Unix the file system default is world-readable, so
    // narrow it to the owner. Windows ACLs are already per-profile, and failing to restrict must not
    // fail the save.
    private static void TryRestrictPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
            return;
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch { /* best effort; the file is still written */ }
    }
}
