// Stands in for the host framework's API: the attributes the plug-ins put on types and members.
namespace OpenTap;

[AttributeUsage(AttributeTargets.All)]
public class DisplayAttribute : Attribute
{
    /// <summary>
    /// Description defaults to null and Order to 0 here, while the real attribute defaults to an
    /// empty description and a negative order.
    /// </summary>
    public DisplayAttribute(string Name, string? Description = null, string? Group = null, double Order = 0, bool Collapsed = false, string[]? Groups = null)
    {
        this.Name = Name;
        this.Description = Description;
        this.Group = Groups ?? (string.IsNullOrEmpty(Group) ? Array.Empty<string>() : new[] { Group });
        this.Order = Order;
        this.Collapsed = Collapsed;
    }

    public string Name { get; }
    public string? Description { get; }
    public string[] Group { get; }
    public double Order { get; }
    public bool Collapsed { get; }
    public string GetFullName() => string.Join(" \\ ", Group.Append(Name));
}

[AttributeUsage(AttributeTargets.Class)]
public class SettingsGroupAttribute : Attribute
{
    public SettingsGroupAttribute(string GroupName, bool Profile = true) { this.GroupName = GroupName; this.Profile = Profile; }
    public string GroupName { get; }
    public bool Profile { get; }
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class EnabledIfAttribute : Attribute
{
    public EnabledIfAttribute(string PropertyName, params object[] PropertyValues) { this.PropertyName = PropertyName; this.PropertyValues = PropertyValues; }
    public string PropertyName { get; }
    public object[] PropertyValues { get; }
    public bool HideIfDisabled { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public class AvailableValuesAttribute : Attribute
{
    public AvailableValuesAttribute(string PropertyName) => this.PropertyName = PropertyName;
    public string PropertyName { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public class UnitAttribute : Attribute
{
    /// <summary>
    /// Only the unit text is kept here; the real attribute also takes options such as engineering
    /// prefixes and pre-scaling.
    /// </summary>
    public UnitAttribute(string Unit) => this.Unit = Unit;
    public string Unit { get; }
}

[Flags]
public enum LayoutMode { Normal = 1, FullRow = 2, FloatBottom = 4 }

[AttributeUsage(AttributeTargets.Property)]
public class LayoutAttribute : Attribute
{
    public LayoutAttribute(LayoutMode Mode, int RowHeight = 1, int MaxRowHeight = 1000) { this.Mode = Mode; this.RowHeight = RowHeight; this.MaxRowHeight = MaxRowHeight; }
    public LayoutMode Mode { get; }
    public int RowHeight { get; }
    public int MaxRowHeight { get; }
}

/// <summary>Marks a property as an output value.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class OutputAttribute : Attribute { }

/// <summary>Marks a property that cannot be swept.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class UnsweepableAttribute : Attribute { }

/// <summary>Marks a property that cannot be parameterized.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class UnparameterizableAttribute : Attribute { }
