// Stands in for the host framework's API: the reflection layer (ITypeData, IMemberData) and plug-in discovery.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace OpenTap;

/// <summary>Marks a type as a plug-in that discovery finds.</summary>
public interface ITapPlugin { }

/// <summary>
/// Finds plug-in types and wraps .NET types and properties for reflection. On first use,
/// PluginManager loads every .dll under the folder of the assembly that holds PluginManager whose
/// metadata references an assembly named OpenTap, reusing copies already loaded, and keeps the
/// types that load even when others in an assembly fail. Types that implement ITypeDataSearcher and
/// can be created become searchers, each searched once on the first AllTypes call, with failures
/// logged as warnings; their types are appended to the installed ones. TypeData and MemberData are
/// cached per Type and PropertyInfo, so one type always gives the same object, which the reference
/// test in GetDerivedTypes relies on.
/// </summary>
public interface IReflectionData
{
    IEnumerable<object> Attributes { get; }
    string Name { get; }
}

public interface ITypeData : IReflectionData
{
    ITypeData? BaseType { get; }
    IEnumerable<IMemberData> GetMembers();
    object CreateInstance(object[] arguments);
    bool CanCreateInstance { get; }
}

public interface IMemberData : IReflectionData
{
    ITypeData DeclaringType { get; }
    ITypeData TypeDescriptor { get; }
    bool Writable { get; }
    bool Readable { get; }
    void SetValue(object owner, object? value);
    object? GetValue(object owner);
}

/// <summary>A plug-in that contributes types to discovery beyond the install folder's assemblies.</summary>
public interface ITypeDataSearcher
{
    IEnumerable<ITypeData> Types { get; }
    void Search();
}

public interface ITypeDataSearcherCacheInvalidated : ITypeDataSearcher
{
    event EventHandler<TypeDataCacheInvalidatedEventArgs> CacheInvalidated;
}

public class TypeDataCacheInvalidatedEventArgs : EventArgs { }

/// <summary>Plug-in discovery over the install folder.</summary>
public static class PluginManager
{
    public static string GetOpenTapAssemblyDirectory() => Path.GetDirectoryName(typeof(PluginManager).Assembly.Location)!;

    static readonly Lazy<Type[]> installedTypes = new(LoadInstalledTypes);
    static readonly Lazy<ITypeDataSearcher[]> searchers = new(CreateSearchers);

    static Type[] LoadInstalledTypes()
    {
        var assemblies = new List<Assembly> { typeof(PluginManager).Assembly };
        foreach (var file in Directory.GetFiles(GetOpenTapAssemblyDirectory(), "*.dll", SearchOption.AllDirectories))
        {
            try
            {
                if (!ReferencesOpenTap(file)) continue;
                var name = AssemblyName.GetAssemblyName(file);
                if (assemblies.Any(a => a.GetName().Name == name.Name)) continue; // the first copy found wins
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name))
                    ?? Assembly.LoadFrom(file);
                assemblies.Add(asm);
            }
            catch (Exception) { } // native or unloadable files are not plug-in assemblies
        }
        return assemblies.SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
        }).ToArray();
    }

    // Read from the file's metadata, so that assemblies that can't hold plug-ins are never loaded.
    static bool ReferencesOpenTap(string file)
    {
        using var pe = new PEReader(File.OpenRead(file));
        if (!pe.HasMetadata) return false;
        var md = pe.GetMetadataReader();
        return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "OpenTap");
    }

    static ITypeDataSearcher[] CreateSearchers() => installedTypes.Value
        .Where(t => typeof(ITypeDataSearcher).IsAssignableFrom(t) && TypeData.FromType(t).CanCreateInstance)
        .Select(t => (ITypeDataSearcher)Activator.CreateInstance(t)!).ToArray();

    static int searched;

    internal static IEnumerable<ITypeData> AllTypes()
    {
        var all = searchers.Value;
        // Searched once, outside the Lazy, so that a searcher may itself look up types while it searches.
        if (Interlocked.Exchange(ref searched, 1) == 0)
            foreach (var searcher in all)
            {
                try { searcher.Search(); }
                catch (Exception ex) { Log.CreateSource("PluginManager").Warning("Type search by {0} failed: {1}", searcher.GetType().Name, ex.Message); }
            }
        return installedTypes.Value.Select(TypeData.FromType).Concat(all.SelectMany(s => s.Types));
    }
}

public class TypeData : ITypeData
{
    static readonly ConcurrentDictionary<Type, TypeData> cache = new();

    TypeData(Type type) => Type = type;

    public Type Type { get; }
    public string Name => Type.FullName ?? Type.Name;
    public IEnumerable<object> Attributes => Type.GetCustomAttributes(true);
    public ITypeData? BaseType => Type.BaseType is { } b ? FromType(b) : null;
    public bool CanCreateInstance => !Type.IsAbstract && !Type.IsInterface && !Type.ContainsGenericParameters
        && (Type.IsValueType || Type.GetConstructor(Type.EmptyTypes) != null);
    public bool IsValueType => Type.IsValueType;

    public object CreateInstance(object[] arguments) => Activator.CreateInstance(Type, arguments)!;

    /// <summary>The .NET type behind this type data.</summary>
    public Type Load() => Type;

    public IEnumerable<IMemberData> GetMembers() => Type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.GetIndexParameters().Length == 0)
        .GroupBy(p => p.Name).Select(g => g.First()) // a `new` property hides the base one
        .Select(p => (IMemberData)MemberData.Create(p));

    public static TypeData FromType(Type type) => cache.GetOrAdd(type, t => new TypeData(t));

    public static TypeData GetTypeData(object obj) => FromType(obj.GetType());

    public static ITypeData? GetTypeData(string name) => PluginManager.AllTypes().FirstOrDefault(t => t.Name == name);

    public static IEnumerable<ITypeData> GetDerivedTypes<T>() => GetDerivedTypes(FromType(typeof(T)));

    public static IEnumerable<ITypeData> GetDerivedTypes(ITypeData baseType) =>
        PluginManager.AllTypes().Where(t => t != baseType && t.DescendsTo(baseType)).Distinct().ToArray();

    public override string ToString() => Name;
}

public class MemberData : IMemberData
{
    static readonly ConcurrentDictionary<PropertyInfo, MemberData> cache = new();

    MemberData(PropertyInfo property) => Property = property;

    public static MemberData Create(PropertyInfo property) => cache.GetOrAdd(property, p => new MemberData(p));

    public PropertyInfo Property { get; }
    public string Name => Property.Name;
    public IEnumerable<object> Attributes => Attribute.GetCustomAttributes(Property, true);
    public ITypeData DeclaringType => TypeData.FromType(Property.DeclaringType!);
    public ITypeData TypeDescriptor => TypeData.FromType(Property.PropertyType);
    public bool Writable => Property.SetMethod is { IsPublic: true };
    public bool Readable => Property.GetMethod is { IsPublic: true };
    public void SetValue(object owner, object? value) => Property.SetValue(owner, value);
    public object? GetValue(object owner) => Property.GetValue(owner);
    public override string ToString() => Name;
}

public static class ReflectionDataExtensions
{
    public static T? GetAttribute<T>(this IReflectionData data) => data.Attributes.OfType<T>().FirstOrDefault();
    public static IEnumerable<T> GetAttributes<T>(this IReflectionData data) => data.Attributes.OfType<T>();
    public static bool HasAttribute<T>(this IReflectionData data) => data.Attributes.OfType<T>().Any();

    /// <summary>The Display attribute, or one made from the name when there is none.</summary>
    public static DisplayAttribute GetDisplayAttribute(this IReflectionData data) =>
        data.GetAttribute<DisplayAttribute>() ?? new DisplayAttribute(data is TypeData td ? td.Type.Name : data.Name);

    public static bool DescendsTo(this ITypeData type, ITypeData baseType)
    {
        if (type is TypeData a && baseType is TypeData b)
            return b.Type.IsAssignableFrom(a.Type);
        for (ITypeData? t = type; t != null; t = t.BaseType)
            if (t.Equals(baseType)) return true;
        return false;
    }

    public static bool DescendsTo(this ITypeData type, Type baseType) => type.DescendsTo(TypeData.FromType(baseType));

    public static object CreateInstance(this ITypeData type) => type.CreateInstance(Array.Empty<object>());

    /// <summary>The element type of an array or IEnumerable&lt;T&gt;; null when it is not a sequence.</summary>
    public static Type? GetEnumerableElementType(this Type type)
    {
        if (type.IsArray) return type.GetElementType();
        var seq = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return seq?.GetGenericArguments()[0] ?? (typeof(IEnumerable).IsAssignableFrom(type) ? typeof(object) : null);
    }
}
