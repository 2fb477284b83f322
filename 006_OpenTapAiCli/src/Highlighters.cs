namespace OpenTap.Ai.Cli;

/// <summary>
/// Picks the syntax highlighter plugin used for code and diffs, once per process.
/// </summary>
public static class Highlighters
{
    /// <summary>
    /// Warnings and debug traces for highlighter discovery and availability checks go to this
    /// source.
    /// </summary>
    static readonly TraceSource log = OpenTap.Log.CreateSource("AI Highlighters");
    static readonly object Gate = new();
    static bool _resolved;
    static ISyntaxHighlighter _selected;

    /// <summary>
    /// Highlights <paramref name="code"/> with the first available highlighter, ordered by display name.
    /// The choice is made once for the whole process. Returns null when no highlighter is available.
    /// </summary>
    public static IReadOnlyList<HlLine> Highlight(string code, string filePath)
        => Selected()?.Highlight(code, filePath);

    /// <summary>
    /// Lets the chosen highlighter release what it holds before the caller exits the process.
    /// Does nothing when no highlighter was chosen.
    /// </summary>
    public static void Shutdown()
    {
        // Held under the same gate as Selected, so shutdown never runs partway through a
        // selection.
        lock (Gate)
            _selected?.Shutdown();
    }

    static ISyntaxHighlighter Selected()
    {
        // Probing happens under the lock, so concurrent first callers share one choice, and
        // Shutdown cannot run while a choice is still being made.
        lock (Gate)
        {
            if (_resolved)
                return _selected;

            // Set before probing, so a process with no usable highlighter, or one where every
            // probe throws, returns null on later calls without probing again.
            _resolved = true;

            foreach (var plugin in Discover())
            {
                try
                {
                    if (!plugin.IsAvailable)
                        continue;

                    // The first available plugin in display-name order wins, and later plugins are
                    // never asked.
                    _selected = plugin;
                    break;
                }
                catch (Exception ex)
                {
                    // A plugin that cannot be asked is treated as absent rather than as fatal — one broken
                    // highlighter must not take down the whole feature. The line names the plugin so that
                    // it is clear which one is at fault.
                    log.Warning($"Highlighter '{Name(plugin)}' failed its availability check: {ex.Message}");
                    log.Debug(ex);
                }
            }

            return _selected;
        }
    }

    /// <summary>
    /// Every concrete highlighter, ordered by display name so the choice does not depend on the
    /// order in which assemblies were loaded.
    /// </summary>
    static IEnumerable<ISyntaxHighlighter> Discover()
    {
        var instances = new List<ISyntaxHighlighter>();

        // Types that cannot be instantiated, such as abstract ones, are dropped before ordering.
        // Ties in display name keep discovery order.
        foreach (var type in TypeData.GetDerivedTypes<ISyntaxHighlighter>()
                     .Where(type => type.CanCreateInstance)
                     .OrderBy(DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            // A plugin whose constructor throws is skipped so that the remaining highlighters still work.
            try
            {
                instances.Add((ISyntaxHighlighter)type.CreateInstance());
            }
            catch (Exception ex)
            {
                log.Warning($"Skipping highlighter '{type.Name}': its constructor threw {ex.GetType().Name}: {ex.Message}");
                log.Debug(ex);
            }
        }
        return instances;
    }

    static string DisplayName(ITypeData type)
    {
        var name = type.GetDisplayAttribute().Name;
        // A blank display name falls back to the type name, so sorting and log lines always have a
        // label.
        return string.IsNullOrWhiteSpace(name) ? type.Name : name;
    }

    static string Name(ISyntaxHighlighter plugin) => DisplayName(TypeData.GetTypeData(plugin));
}
