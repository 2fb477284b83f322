// Stands in for the host framework's API: the command-line actions (namespace OpenTap.Cli).
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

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

/// <summary>Binds a property to a positional argument, in declaration order.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class UnnamedCommandLineArgumentAttribute : Attribute
{
    public UnnamedCommandLineArgumentAttribute(string Name) => this.Name = Name;
    public string Name { get; }
    public string? Description { get; set; }
}

/// <summary>Sets the [CommandLineArgument] and [UnnamedCommandLineArgument] properties of an object from command-line arguments.</summary>
public static class CommandLineBinder
{
    /// <summary>
    /// `--name value`, `--name=value`, `-s value` and bool flags bind named properties; other arguments bind the
    /// unnamed ones in declaration order (a list property takes the rest). An option the target doesn't declare is skipped with
    /// its value, as are positional arguments beyond the declared ones. A value that doesn't convert throws.
    /// </summary>
    public static void Bind(object target, IEnumerable<string> args)
    {
        var properties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToList();
        var named = properties.Select(p => (Property: p, Attr: p.GetCustomAttribute<CommandLineArgumentAttribute>())).Where(x => x.Attr != null).ToList();
        var positional = properties.Select(p => (Property: p, Attr: p.GetCustomAttribute<UnnamedCommandLineArgumentAttribute>()))
            .Where(x => x.Attr != null).Select(x => x.Property).ToList();
        var collected = new Dictionary<PropertyInfo, List<string>>();
        var rest = args.ToList();
        for (int i = 0, next = 0; i < rest.Count; i++)
        {
            var arg = rest[i];
            if (arg.Length > 1 && arg[0] == '-' && !double.TryParse(arg, CultureInfo.InvariantCulture, out _))
            {
                var name = arg.TrimStart('-');
                string? inline = null;
                if (name.IndexOf('=') is var eq and > 0) { inline = name[(eq + 1)..]; name = name[..eq]; }
                var property = named.FirstOrDefault(x => arg.StartsWith("--") ? x.Attr!.Name == name : x.Attr!.ShortName == name).Property;
                if (property == null || property.PropertyType == typeof(bool) && inline == null)
                {
                    if (property != null) Collect(property, "true");
                    else if (inline == null && i + 1 < rest.Count && !rest[i + 1].StartsWith('-')) i++;
                    continue;
                }
                if (inline == null && i + 1 >= rest.Count) throw new ArgumentException($"Argument '{arg}' needs a value.");
                Collect(property, inline ?? rest[++i]);
            }
            else if (next < positional.Count)
            {
                Collect(positional[next], arg);
                if (!IsList(positional[next].PropertyType)) next++;
            }
        }
        foreach (var (property, values) in collected)
        {
            try { property.SetValue(target, Convert(values, property.PropertyType)); }
            catch (Exception ex) { throw new ArgumentException($"Invalid value '{string.Join(" ", values)}' for '{property.Name}': {ex.Message}", ex); }
        }

        void Collect(PropertyInfo property, string value)
        {
            if (!collected.TryGetValue(property, out var list)) collected[property] = list = new();
            if (!IsList(property.PropertyType)) list.Clear();
            list.Add(value);
        }
    }

    static bool IsList(Type type) => type != typeof(string) && type.GetEnumerableElementType() != null;

    static object? Convert(List<string> values, Type type)
    {
        if (!IsList(type)) return ConvertOne(values[^1], type);
        var element = type.GetEnumerableElementType()!;
        var array = Array.CreateInstance(element, values.Count);
        for (int i = 0; i < values.Count; i++) array.SetValue(ConvertOne(values[i], element), i);
        return type.IsArray ? array : Activator.CreateInstance(type, array);
    }

    static object? ConvertOne(string value, Type type) => type.IsEnum
        ? Enum.Parse(type, value, ignoreCase: true)
        : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
}
