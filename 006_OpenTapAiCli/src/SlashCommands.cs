/*
 * Builds the set of plugin slash commands next to a fixed list of built-in command names, and
 * provides lookup, input parsing and disposal for them. Discover creates one instance of each
 * creatable ISlashCommand type. The constructor then checks each plugin's display name and
 * description, rejects names that are malformed or that clash with a built-in, and disables names
 * that two plugins share. The completion list holds the built-ins followed by the surviving
 * plugins in ordinal name order. Every plugin passed in, including rejected ones, is kept so
 * Dispose can release it.
 */
using System.Diagnostics;
using OpenTap.Ai.Cli.Completion;

namespace OpenTap.Ai.Cli;

/// <summary>Built-in commands, plugin validation and command completion.</summary>
/// <remarks>Not thread-safe; used only by the single-threaded CLI input thread.</remarks>
internal sealed class SlashCommands : IDisposable
{
    private static readonly TraceSource Log = OpenTap.Log.CreateSource("AI Commands");

    /// <summary>
    /// Texts carry the leading slash; the constructor strips it to get the names plugins may not
    /// use.
    /// </summary>
    internal static IReadOnlyList<CompletionCandidate> BuiltIns { get; } = Array.AsReadOnly(
    [
        new CompletionCandidate("/model", "Switch the active model"),
        new CompletionCandidate("/reasoning", "Choose the reasoning effort"),
        new CompletionCandidate("/settings", "Configure settings"),
        new CompletionCandidate("/compact", "Compact context using the selected provider"),
        new CompletionCandidate("/sessions", "Browse saved sessions"),
        new CompletionCandidate("/tools", "Browse and select tools"),
        new CompletionCandidate("/new", "Start a new session"),
        new CompletionCandidate("/restart", "Restart the CLI and reload plugins"),
        new CompletionCandidate("/keys", "Show keyboard shortcuts")
    ]);

    /// <summary>
    /// Keys have no slash and match case-insensitively, so Find("/MyCmd") and Find("mycmd") return
    /// the same command.
    /// </summary>
    private readonly Dictionary<string, ISlashCommand> commands =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every plugin given to the constructor, even ones rejected or disabled, so that Dispose
    /// reaches all of them.
    /// </summary>
    private readonly List<ISlashCommand> owned = [];

    internal IReadOnlyList<CompletionCandidate> Candidates { get; }
    internal string Hint => string.Join(", ", Candidates.Select(c => c.Text));

    internal SlashCommands(IEnumerable<ISlashCommand> plugins)
    {
        var reservedCommandNames = new HashSet<string>(
            BuiltIns.Select(command => command.Text[1..]),
            StringComparer.OrdinalIgnoreCase);
        var registrations = new List<(string Name, string Description, ISlashCommand Command)>();
        foreach (var plugin in plugins)
        {
            owned.Add(plugin);
            try
            {
                var display = TypeData.GetTypeData(plugin).GetDisplayAttribute();
                string name = display.Name;
                string description = display.Description;
                // A name may contain only lowercase ASCII letters, digits and hyphens: "run-test2"
                // passes, while "Run" or "my_cmd" fail. The description must be non-blank and free
                // of control characters. The throw is caught just below, so a bad plugin is logged
                // and skipped, not fatal.
                if (string.IsNullOrEmpty(name) || name.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c)
                    && c != '-') || string.IsNullOrWhiteSpace(description) || description.Any(char.IsControl)
                    || reservedCommandNames.Contains(name))
                    throw new ArgumentException($"Invalid or reserved command name/description: {name}");
                registrations.Add((name, description, plugin));
            }
            catch (Exception ex)
            {
                Log.Warning($"Skipping command '{plugin.GetType().FullName}': {ex.Message}");
            }
        }

        var candidates = BuiltIns.ToList();
        // When two plugins share a name, both are disabled rather than one being picked. Ordinal
        // ordering of the group keys makes the candidate order the same on every run.
        foreach (var group in registrations.GroupBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            if (group.Count() != 1)
            {
                Log.Warning($"Disabling ambiguous command '/{group.Key}': "
                    + $"{string.Join(", ", group.Select(entry => entry.Command.GetType().FullName))}");
                continue;
            }
            var (name, description, command) = group.Single();
            commands.Add(name, command);
            candidates.Add(new CompletionCandidate("/" + name, description));
        }
        Candidates = candidates.AsReadOnly();
    }

    internal static SlashCommands Discover() => new(CreatePlugins());

    private static IEnumerable<ISlashCommand> CreatePlugins()
    {
        // This is a lazy iterator, so creation runs as the constructor enumerates it. A type whose
        // instance creation throws, or whose instance is not an ISlashCommand, is skipped.
        foreach (var type in TypeData.GetDerivedTypes<ISlashCommand>().Where(type => type.CanCreateInstance)
            .OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            ISlashCommand? plugin = null;
            try
            {
                plugin = type.CreateInstance() as ISlashCommand;
            }
            catch (Exception ex)
            {
                Log.Warning($"Skipping command '{type.Name}': {ex.Message}");
                Log.Debug(ex);
            }
            if (plugin != null)
                yield return plugin;
        }
    }

    internal ISlashCommand? Find(string name)
        => commands.GetValueOrDefault(name.StartsWith('/') ? name[1..] : name);

    /// <summary>
    /// Splits at the first whitespace: the name is lowercased, and the arguments keep their case
    /// with only leading whitespace removed. "/Model  fast x" gives ("/model", "fast x"). Input
    /// that starts with whitespace gives an empty name.
    /// </summary>
    internal static (string Name, string Args) Parse(string input)
    {
        int ai = 0;
        while (ai < input.Length && !char.IsWhiteSpace(input[ai])) ai++;
        int args = ai;
        while (args < input.Length && char.IsWhiteSpace(input[args])) args++;
        return (input[..ai].ToLowerInvariant(), input[args..]);
    }

    public void Dispose()
    {
        // One failing Dispose is logged and does not stop the rest. Clearing the list makes a
        // second call do nothing.
        foreach (var command in owned.OfType<IDisposable>())
            try
            {
                command.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warning($"Command cleanup failed: {ex.Message}");
            }
        owned.Clear();
    }
}
