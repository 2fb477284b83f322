namespace Keysight.SmartInstaller.Helpers;

/// <summary>
/// One option the command line may hold: "--name" or "-n", followed by a value when NeedsArgument.
/// </summary>
public record ArgumentOption(string LongName, char ShortName, bool NeedsArgument, string Description);

public class ArgumentOptionCollection : List<ArgumentOption>
{
    public void Add(string longName, char shortName, bool needsArgument, string description = "") =>
        Add(new ArgumentOption(longName, shortName, needsArgument, description));
}

/// <summary>
/// The parsed command line: each given option's values by long name, the words that are no option, and
/// the options whose value is missing.
/// </summary>
public class ArgumentCollection : Dictionary<string, List<string>>
{
    public string[] UnnamedArguments { get; set; } = [];

    public List<string> MissingArguments { get; } = [];

    /// <summary>The option's last value, or null.</summary>
    public string? Value(string name) => TryGetValue(name, out var values) ? values.LastOrDefault() : null;
}

public class ArgumentsParser
{
    public ArgumentOptionCollection AllOptions { get; } = [];

    public ArgumentCollection Parse(string[] args)
    {
        var result = new ArgumentCollection();
        var unnamed = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            var option = arg.StartsWith("--") ? AllOptions.FirstOrDefault(o => o.LongName == arg[2..])
                : arg.Length == 2 && arg[0] == '-' ? AllOptions.FirstOrDefault(o => o.ShortName == arg[1])
                : null;
            if (option == null)
            {
                unnamed.Add(arg);
                continue;
            }

            if (!result.TryGetValue(option.LongName, out var values))
                result[option.LongName] = values = [];
            if (!option.NeedsArgument)
                continue;
            // A value is the next word, unless that is itself an option.
            if (i + 1 < args.Length && !args[i + 1].StartsWith('-'))
                values.Add(args[++i]);
            else
                result.MissingArguments.Add(option.LongName);
        }

        result.UnnamedArguments = unnamed.ToArray();
        return result;
    }
}
