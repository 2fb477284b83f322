// Stands in for the host framework's API: ComponentSettings stored as XML files under <install>/Settings.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace OpenTap;

/// <summary>Called on an object after it has been loaded from XML.</summary>
public interface IDeserializedCallback
{
    /// <summary>
    /// Keeps one settings object per type in the session's cache, loaded on first use from
    /// Settings/&lt;type name&gt;.xml, or created by its parameterless constructor when the file is
    /// missing or can't be read (a warning is then logged); Save writes it back. The serializer
    /// writes public readable properties that have a public setter or are non-array lists, adds a
    /// type attribute when the runtime type differs from the declared one, marks null with a null
    /// attribute and writes list items as Item elements. Reading reuses an existing value of the
    /// same type, so a list property without a setter is cleared and refilled in place, and
    /// OnDeserialized is called on each object after its members are read.
    /// </summary>
    void OnDeserialized();
}

/// <summary>A value with a switch.</summary>
public class Enabled<T>
{
    public bool IsEnabled { get; set; }
    public T Value { get; set; } = default!;
    public override string ToString() => IsEnabled ? $"{Value}" : "(disabled)";
}

public abstract class ComponentSettings : ValidatingObject, ITapPlugin
{
    static readonly TraceSource log = Log.CreateSource("Settings");

    public static string SettingsDirectory => Path.Combine(PluginManager.GetOpenTapAssemblyDirectory(), "Settings");

    static string FilePath(Type type) => Path.Combine(SettingsDirectory, type.Name + ".xml");

    /// <summary>The loaded settings of the given type in the current session; loaded from file (or a default instance) on first use.</summary>
    public static ComponentSettings? GetCurrent(Type type)
    {
        if (!typeof(ComponentSettings).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters) return null;
        var cache = Session.Current.SettingsCache;
        lock (cache)
        {
            if (!cache.TryGetValue(type, out var settings))
                cache[type] = settings = Load(type);
            return settings;
        }
    }

    public static ComponentSettings? GetCurrent(ITypeData type) => type is TypeData td ? GetCurrent(td.Type) : null;

    static ComponentSettings Load(Type type)
    {
        var path = FilePath(type);
        if (File.Exists(path))
        {
            try { return (ComponentSettings)XmlSettingsSerializer.Read(XElement.Load(path), type, null)!; }
            catch (Exception ex) { log.Warning("Could not load settings file '{0}': {1}", path, ex.Message); }
        }
        return (ComponentSettings)Activator.CreateInstance(type, true)!;
    }

    /// <summary>Writes these settings to their file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(SettingsDirectory);
        XmlSettingsSerializer.Write(GetType().Name, this, GetType()).Save(FilePath(GetType()));
    }
}

public abstract class ComponentSettings<T> : ComponentSettings where T : ComponentSettings
{
    public static T Current => (T)GetCurrent(typeof(T))!;
}

/// <summary>Settings that are a list of items, such as resources.</summary>
public abstract class ComponentSettingsList<TSelf, TItem> : ComponentSettings<TSelf>, IList<TItem>, IList
    where TSelf : ComponentSettingsList<TSelf, TItem>
{
    readonly List<TItem> items = new();

    public TItem this[int index] { get => items[index]; set => items[index] = value; }
    object? IList.this[int index] { get => items[index]; set => items[index] = (TItem)value!; }
    public int Count => items.Count;
    public bool IsReadOnly => false;
    bool IList.IsFixedSize => false;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => items;
    public void Add(TItem item) => items.Add(item);
    int IList.Add(object? value) { items.Add((TItem)value!); return items.Count - 1; }
    public void Clear() => items.Clear();
    public bool Contains(TItem item) => items.Contains(item);
    bool IList.Contains(object? value) => value is TItem t && items.Contains(t);
    public void CopyTo(TItem[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
    void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
    public IEnumerator<TItem> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    public int IndexOf(TItem item) => items.IndexOf(item);
    int IList.IndexOf(object? value) => value is TItem t ? items.IndexOf(t) : -1;
    public void Insert(int index, TItem item) => items.Insert(index, item);
    void IList.Insert(int index, object? value) => items.Insert(index, (TItem)value!);
    public bool Remove(TItem item) => items.Remove(item);
    void IList.Remove(object? value) { if (value is TItem t) items.Remove(t); }
    public void RemoveAt(int index) => items.RemoveAt(index);
}

/// <summary>Reads and writes settings objects as XML: public read/write properties, list items, polymorphic by a type attribute.</summary>
static class XmlSettingsSerializer
{
    const string ItemName = "Item";

    static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
        || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(Uri) || t == typeof(SecureString);

    static IEnumerable<PropertyInfo> Persisted(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod is { IsPublic: true } && p.GetCustomAttribute<XmlIgnoreAttribute>() == null
            && (p.SetMethod is { IsPublic: true } || typeof(IList).IsAssignableFrom(p.PropertyType) && !p.PropertyType.IsArray))
        .GroupBy(p => p.Name).Select(g => g.First());

    public static XElement Write(string name, object? value, Type declared)
    {
        var el = new XElement(name);
        if (value == null) { el.SetAttributeValue("null", "true"); return el; }
        var type = value.GetType();
        if (type != (Nullable.GetUnderlyingType(declared) ?? declared)) el.SetAttributeValue("type", type.FullName);
        if (IsSimple(type))
            el.Value = ToText(value);
        else if (value is IList list)
        {
            var itemType = type.GetEnumerableElementType() ?? typeof(object);
            foreach (var item in list) el.Add(Write(ItemName, item, itemType));
        }
        else
            foreach (var p in Persisted(type))
                el.Add(Write(p.Name, p.GetValue(value), p.PropertyType));
        return el;
    }

    public static object? Read(XElement el, Type declared, object? existing)
    {
        if ((string?)el.Attribute("null") == "true") return null;
        var type = Nullable.GetUnderlyingType(declared) ?? declared;
        if ((string?)el.Attribute("type") is { } typeName)
            type = FindType(typeName) ?? throw new InvalidOperationException($"Unknown type '{typeName}'.");
        if (IsSimple(type)) return FromText(el.Value, type);
        if (type.IsArray)
        {
            var elementType = type.GetElementType()!;
            var values = el.Elements(ItemName).Select(x => Read(x, elementType, null)).ToArray();
            var array = Array.CreateInstance(elementType, values.Length);
            for (int i = 0; i < values.Length; i++) array.SetValue(values[i], i);
            return array;
        }
        var obj = existing != null && existing.GetType() == type ? existing : Activator.CreateInstance(type, true)!;
        if (obj is IList list)
        {
            var itemType = type.GetEnumerableElementType() ?? typeof(object);
            list.Clear();
            foreach (var x in el.Elements(ItemName)) list.Add(Read(x, itemType, null));
        }
        else
        {
            var props = Persisted(type).ToDictionary(p => p.Name);
            foreach (var child in el.Elements())
            {
                if (!props.TryGetValue(child.Name.LocalName, out var p)) continue;
                var current = p.GetValue(obj);
                var value = Read(child, p.PropertyType, current);
                if (p.SetMethod is { IsPublic: true }) p.SetValue(obj, value);
            }
        }
        (obj as IDeserializedCallback)?.OnDeserialized();
        return obj;
    }

    static string ToText(object value) => value switch
    {
        SecureString s => new System.Net.NetworkCredential("", s).Password,
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    static object FromText(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(SecureString)) return new System.Net.NetworkCredential("", text).SecurePassword;
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type == typeof(Guid)) return Guid.Parse(text);
        if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(Uri)) return new Uri(text, UriKind.RelativeOrAbsolute);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    static Type? FindType(string fullName) => Type.GetType(fullName)
        ?? (TypeData.GetTypeData(fullName) as TypeData)?.Type
        ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
}
