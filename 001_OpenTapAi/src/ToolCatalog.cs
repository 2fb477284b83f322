/*
 * Gathers tools from several providers, keeps one tool per valid name, and tracks which on-demand
 * tools are loaded next to the always-advertised ones under a shared 100-tool cap. GatherAsync
 * rebuilds the name-to-tool map and then prunes the loaded set against it. LoadTools adds names
 * and Trim evicts the least-used, oldest entries when the cap is exceeded. RecordUsage stamps each
 * use from a running sequence counter, which serves as recency. GetState and RestoreState carry
 * the loaded names and usage across sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OpenTap.Ai.Models;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai;

public class ToolCatalog
{
    public const int MaxAdvertisedTools = 100;
    public const int MaxToolNameLength = 128;
    private static readonly TraceSource log = Log.CreateSource("Tool Catalog");
    /// <summary>
    /// Holds on-demand names only; GatherAsync and LoadTools keep always-advertised names out of
    /// it.
    /// </summary>
    private readonly HashSet<string> loaded = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// These warning sets make each bad or duplicate name log once per catalog instance, however
    /// often tools are gathered again.
    /// </summary>
    private readonly HashSet<string> warnedDuplicateNames = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<(string Name, string Origin)> warnedInvalidNames = new HashSet<(string, string)>();
    private readonly Dictionary<string, Usage> usage = new Dictionary<string, Usage>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, ResolvedTool> available = new Dictionary<string, ResolvedTool>();
    /// <summary>
    /// Monotonic counter whose values become LastUsed; it orders uses and does not measure time.
    /// </summary>
    private long sequence;

    private struct Usage
    {
        public int Count;
        public long LastUsed;
    }

    public async Task GatherAsync(IReadOnlyList<IToolProvider> providers, IterationContext context,
        CancellationToken ct)
    {
        var tools = new List<ResolvedTool>();
        foreach (var provider in providers)
        {
            try
            {
                // A failing provider is logged and skipped, so the tools of the other providers
                // still get listed.
                await foreach (var tool in provider.GetToolsAsync(context, ct))
                    tools.Add(tool);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of our own token propagates; a cancellation raised for any
                // other reason is treated as a provider failure.
                throw;
            }
            catch (Exception e)
            {
                log.Warning(
                    $"Tool provider '{provider.GetType().Name}' failed to list tools: {e.Message}; skipping.");
                log.Debug(e);
            }
        }

        // ResolveOverrides returns unique names, so ToDictionary cannot hit a duplicate key here.
        available = ResolveOverrides(tools).ToDictionary(tool => tool.Name, StringComparer.Ordinal);
        if (available.Values.Count(tool => tool.AdvertiseAlways) > MaxAdvertisedTools)
            throw new ToolException($"More than {MaxAdvertisedTools} tools require always-on advertisement.");
        // Drops loaded names that disappeared or became always-on, since those no longer use
        // on-demand slots.
        loaded.RemoveWhere(name => !available.ContainsKey(name) || available[name].AdvertiseAlways);
        // No names are protected, so if the always-on count grew, eviction may pick any loaded
        // tool.
        Trim(Array.Empty<string>());
    }

    public IReadOnlyList<ResolvedTool> AvailableTools => available.Values.ToArray();

    public IReadOnlyList<ResolvedTool> ActiveTools => available.Values
        .Where(tool => tool.AdvertiseAlways || loaded.Contains(tool.Name)).ToArray();

    /// <summary>
    /// Selects the highest-precedence tool per name from a listing.
    /// <see cref="IToolProvider.GetToolsAsync"/> already contains provider-internal overrides,
    /// so duplicates that reach this point are cross-provider collisions between <c>OpenTap.*</c>
    /// packages. Exposed for testing without a full provider/session setup.
    /// </summary>
    public IReadOnlyList<ResolvedTool> ResolveOverrides(IReadOnlyList<ResolvedTool> tools)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var resolved = new List<ResolvedTool>(tools.Count);
        // Descending Order puts the winner first; OrderByDescending is stable, so tied tools keep
        // listing order and the earlier one wins.
        foreach (var tool in tools.OrderByDescending(tool => tool.Order))
        {
            // Valid names are 1 to 128 characters of lowercase ASCII letters, digits, '_', '-' or
            // '.'.
            if (string.IsNullOrEmpty(tool.Name) || tool.Name.Length > MaxToolNameLength
                                                || tool.Name.Any(c => !(c is >= 'a' and <= 'z' or >= '0' and <= '9'
                                                    or '_' or '-' or '.')))
            {
                // Keyed by name and origin, so the same bad name from two origins is reported
                // twice.
                if (warnedInvalidNames.Add((tool.Name, tool.OriginType.Name)))
                {
                    // Overlong names are reported by length instead of printed in full.
                    var displayedName = tool.Name?.Length > MaxToolNameLength
                        ? $"[overlong name: {tool.Name.Length} characters]"
                        : tool.Name;
                    log.Error(
                        $"Tool '{displayedName}' from '{tool.OriginType.Name}' has an unsupported name " +
                        $"(maximum {MaxToolNameLength} characters); skipping.");
                }
            }
            else if (names.Add(tool.Name))
                resolved.Add(tool);
            // Higher-Order winner already present: this lower-precedence duplicate is dropped.
            else if (warnedDuplicateNames.Add(tool.Name))
            {
                log.Debug("Duplicate tool name '" + tool.Name + "' ignored; a tool with that name is already " +
                          "registered.");
            }
        }

        return resolved;
    }

    internal ToolCatalogState GetState()
    {
        return new ToolCatalogState
        {
            ActiveTools = loaded.ToArray(),
            Usage = usage.Select(item => new ToolUsageSnapshot(item.Key, item.Value.Count, item.Value.LastUsed))
                .ToArray()
        };
    }

    internal void RestoreState(ToolCatalogState state)
    {
        if (state == null) return;
        loaded.Clear();
        // Restored names are not checked against available; the next GatherAsync prunes unknown
        // ones.
        loaded.UnionWith(state.ActiveTools.Select(ToolName.Normalize));
        usage.Clear();
        // Entries that normalize to the same name merge: counts add and the latest stamp is kept.
        foreach (var group in state.Usage.GroupBy(item => ToolName.Normalize(item.Name)))
            usage[group.Key] = new Usage { Count = group.Sum(item => item.Count), LastUsed = group.Max(item => item.LastUsed) };

        // Resumes the counter at the highest restored stamp (0 when there is no usage), so new
        // uses sort as more recent.
        sequence = state.Usage.Select(item => item.LastUsed).DefaultIfEmpty().Max();
    }

    public void RecordUsage(string toolName)
    {
        toolName = ToolName.Normalize(toolName);
        if (!usage.TryGetValue(toolName, out var item))
            item = new Usage();
        item.Count++;
        item.LastUsed = ++sequence;
        // Usage is a struct, so the modified copy must be written back.
        usage[toolName] = item;
    }

    public string LoadTools(List<string> tools)
    {
        // A null list counts as empty, blanks are dropped, and names equal after normalization
        // collapse to the first spelling.
        var names = (tools ?? new List<string>()).Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => new { Original = name, Normalized = ToolName.Normalize(name) })
            .DistinctBy(name => name.Normalized, StringComparer.Ordinal)
            .ToArray();
        var loadedNow = names.Where(name => available.ContainsKey(name.Normalized))
            .Select(name => name.Normalized).ToArray();
        var mismatches = names.Where(name => !available.ContainsKey(name.Normalized))
            .Select(name => new ToolNameMismatch(name.Original, FindSuggestions(name.Normalized))).ToArray();
        // Slots left for on-demand tools, e.g. 90 always-on tools leave 10.
        var limit = MaxAdvertisedTools - available.Values.Count(tool => tool.AdvertiseAlways);
        // With limit 10, requesting 11 on-demand names throws before the loaded set changes;
        // always-on names in the request don't count.
        if (loadedNow.Count(name => !available[name].AdvertiseAlways) > limit)
            throw new ToolException($"Cannot load {loadedNow.Length} tools within the {MaxAdvertisedTools}-tool limit.");
        loaded.UnionWith(loadedNow.Where(name => !available[name].AdvertiseAlways));
        // The requested names are protected, so eviction falls on other loaded tools; the evicted
        // names are reported back.
        var unloaded = Trim(loadedNow);
        return JsonSerializer.Serialize(new LoadToolsResponse(loadedNow, unloaded, mismatches));
    }

    private string[] FindSuggestions(string requested)
    {
        var matches = new List<(string Name, bool Command, int Score)>();
        foreach (var name in available.Keys)
        {
            // Tolerance is a quarter of the shorter length, clamped to 1 to 3: "lod" against
            // "load" gives 3/4 = 0, raised to 1.
            var nameTolerance = Math.Min(3, Math.Max(1, Math.Min(requested.Length, name.Length) / 4));
            // The length gap bounds the distance from below, so the distance is skipped when the
            // gap already exceeds the tolerance.
            var editDistance = Math.Abs(requested.Length - name.Length) <= nameTolerance
                ? NameDistance(requested, name)
                : int.MaxValue;
            var command = editDistance <= nameTolerance;
            // Near edits score by distance; all other names fall back to FuzzyMatch, where
            // int.MaxValue means no match.
            var score = command ? editDistance : FuzzyMatch.Score(name, requested);
            if (score < int.MaxValue)
                matches.Add((name, command, score));
        }

        // Near edits come first, then lower scores, then name order; at most five, and null rather
        // than empty.
        var suggestions = matches.OrderByDescending(match => match.Command).ThenBy(match => match.Score)
            .ThenBy(match => match.Name, StringComparer.Ordinal).Take(5).Select(match => match.Name).ToArray();
        return suggestions.Length == 0 ? null : suggestions;
    }

    private static int NameDistance(string left, string right)
    {
        // Optimal string alignment distance keeps transposition-only variants close.
        var previousPrevious = new int[right.Length + 1];
        // Row for an empty left prefix: reaching each right prefix costs its length in insertions.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var leftIndex = 1; leftIndex <= left.Length; leftIndex++)
        {
            current[0] = leftIndex;
            for (var rightIndex = 1; rightIndex <= right.Length; rightIndex++)
            {
                var cost = left[leftIndex - 1] == right[rightIndex - 1] ? 0 : 1;
                current[rightIndex] = Math.Min(previous[rightIndex - 1] + cost,
                    Math.Min(previous[rightIndex] + 1, current[rightIndex - 1] + 1));
                // Swapped adjacent characters cost one edit, so "ab" against "ba" gives 1 instead
                // of 2.
                if (leftIndex > 1 && rightIndex > 1 &&
                    left[leftIndex - 1] == right[rightIndex - 2] &&
                    left[leftIndex - 2] == right[rightIndex - 1])
                {
                    current[rightIndex] =
                        Math.Min(current[rightIndex], previousPrevious[rightIndex - 2] + 1);
                }
            }

            (previousPrevious, previous, current) = (previous, current, previousPrevious);
        }

        // After the final rotation, previous holds the last row; for an empty left it stays the
        // initial row, giving right.Length.
        return previous[right.Length];
    }

    /// <summary>
    /// Removing a known on-demand name that is not loaded succeeds with no effect.
    /// </summary>
    public void UnloadTool(string name)
    {
        name = ToolName.Normalize(name);
        if (!available.TryGetValue(name, out var description))
            throw new ToolException("Unknown tool: " + name + ".");
        if (description.AdvertiseAlways)
            throw new ToolException("Tool '" + name + "' is always loaded and cannot be unloaded.");
        loaded.Remove(name);
    }

    private string[] Trim(IReadOnlyCollection<string> protectedNames)
    {
        var protectedSet = protectedNames.ToHashSet(StringComparer.Ordinal);
        var unloaded = new List<string>();
        // Always-on tools count against the cap but are never evicted.
        while (loaded.Count + available.Values.Count(tool => tool.AdvertiseAlways) > MaxAdvertisedTools)
        {
            // Evicts the fewest-used tool first, then the oldest stamp, then by name; tools
            // without usage count as 0 uses and stamp 0.
            var candidate = loaded.Where(name => !protectedSet.Contains(name))
                .OrderBy(name => usage.TryGetValue(name, out var item) ? item.Count : 0)
                .ThenBy(name => usage.TryGetValue(name, out var item) ? item.LastUsed : 0)
                .ThenBy(name => name, StringComparer.Ordinal).FirstOrDefault();
            // Only protected names remain; tools already removed in this call stay unloaded.
            if (candidate == null)
                throw new ToolException($"The requested tools cannot fit within the {MaxAdvertisedTools}-tool limit.");
            loaded.Remove(candidate);
            unloaded.Add(candidate);
        }

        return unloaded.ToArray();
    }
}
