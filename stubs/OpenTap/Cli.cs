// Stands in for the host framework's API: the command-line actions (namespace OpenTap.Cli).
namespace OpenTap.Cli;

/// <summary>A `tap` sub command, picked by its Display group and name.</summary>
public interface ICliAction : ITapPlugin
{
    int Execute(CancellationToken cancellationToken);
}

/// <summary>Binds a property to `--Name value` (or `-ShortName value`); a bool property is a flag.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class CommandLineArgumentAttribute : Attribute
{
    public CommandLineArgumentAttribute(string Name) => this.Name = Name;
    public string Name { get; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>Binds a property to a positional argument, in Order.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class UnnamedCommandLineArgumentAttribute : Attribute
{
    public UnnamedCommandLineArgumentAttribute(string Name) => this.Name = Name;
    public string Name { get; }
    public int Order { get; set; }
    public bool Required { get; set; }
    public string? Description { get; set; }
}
