/*
 * Turns OpenTAP component settings into a form a command-line editor can browse and edit. It finds
 * creatable settings classes whose settings group is "AI" and opens the current instance of a
 * group as a document. For groups backed by a list, it enumerates, adds, opens and removes items
 * by index, saving after each add or remove. For an annotation tree, it flattens editable members
 * into rows: Enabled<T> values become a toggle row and a value row, and collections become either
 * indexed rows or, when their elements are objects, a column grid. Helper methods give a member's
 * current text and the values it may take.
 */
using OpenTap;
using System.ComponentModel;
using System.Security;
using System.Xml.Serialization;

namespace OpenTap.Ai.Cli.Settings;

internal static class AnnotatedSettingsUiModel
{
    /// <summary>
    /// EnumerateGroups lists only settings classes whose SettingsGroupAttribute group name equals
    /// this text exactly, compared ordinally and so case-sensitively.
    /// </summary>
    const string VisibleSettingsGroup = "AI";

    public sealed record DisplayMetadata(string Name, string Description, string SearchText);

    /// <summary>
    /// A blank display name falls back to fallbackName, then to type.Name. The search text joins
    /// the optional prefix, the name, the description and the type name with spaces, so name
    /// "Model", an empty description and type "X" give "Model  X".
    /// </summary>
    public static DisplayMetadata DisplayInfo(ITypeData type, string? fallbackName = null, string? searchPrefix = null)
    {
        DisplayAttribute display = type.GetDisplayAttribute();
        string name = string.IsNullOrWhiteSpace(display.Name) ? (fallbackName ?? type.Name) : display.Name;
        string description = display.Description ?? string.Empty;
        string search = string.IsNullOrWhiteSpace(searchPrefix)
            ? $"{name} {description} {type.Name}"
            : $"{searchPrefix} {name} {description} {type.Name}";
        return new DisplayMetadata(name, description, search);
    }

    /// <summary>
    /// Reads a property named exactly "Name" through TypeDescriptor. It returns null when that
    /// property is missing, is not a string, holds blank text or throws on read, so a caller can
    /// fall back to another label.
    /// </summary>
    public static string? InstanceName(object instance)
    {
        try
        {
            var property = TypeDescriptor.GetProperties(instance).Find("Name", ignoreCase: false);
            if (property?.PropertyType != typeof(string))
                return null;
            var value = property.GetValue(instance) as string;
            return value is { Length: > 0 } && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Drops types that cannot be instantiated and open generic definitions, then sorts the groups
    /// by name, ignoring case.
    /// </summary>
    public static IReadOnlyList<AnnotatedSettingsGroup> EnumerateGroups()
    {
        return TypeData.GetDerivedTypes<ComponentSettings>()
            .Where(static t => t.CanCreateInstance)
            .Where(static t => t is not TypeData { Type.IsGenericTypeDefinition: true })
            .Where(IsVisibleSettingsGroup)
            .Select(static t => new AnnotatedSettingsGroup(t))
            .OrderBy(static g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    static bool IsVisibleSettingsGroup(ITypeData type)
    {
        var settings = type.GetAttribute<SettingsGroupAttribute>();
        var groupName = settings?.GroupName;
        return string.Equals(groupName, VisibleSettingsGroup, StringComparison.Ordinal);
    }

    /// <summary>
    /// No target and no item means the document edits the whole settings object, not one list
    /// element.
    /// </summary>
    public static AnnotatedSettingsDocument Open(AnnotatedSettingsGroup group)
    {
        var settings = GetCurrent(group);
        return new AnnotatedSettingsDocument(group, settings, target: null, item: null);
    }

    /// <summary>
    /// The IList test here is the same one the item methods below use to decide whether a group
    /// holds items.
    /// </summary>
    public static bool IsList(AnnotatedSettingsGroup group)
    {
        return GetCurrent(group) is System.Collections.IList;
    }

    /// <summary>
    /// The item type is the second generic argument of ComponentSettingsList&lt;,&gt;. The result
    /// lists its creatable derived types, except those marked Browsable(false), and is empty when
    /// the group is not such a list.
    /// </summary>
    public static IReadOnlyList<AnnotatedSettingsItemType> EnumerateItemTypes(AnnotatedSettingsGroup group)
    {
        var itemType = GetContainedItemType(group);
        if (itemType == null)
            return Array.Empty<AnnotatedSettingsItemType>();
        return TypeData.GetDerivedTypes(TypeData.FromType(itemType))
            .Where(static t => t.CanCreateInstance)
            .Where(static t => !(t.GetAttribute<BrowsableAttribute>()?.Browsable is false))
            .Select(static t => new AnnotatedSettingsItemType(t))
            .OrderBy(static t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The new instance is appended and saved at once. Its index is list.Count - 1 after the add,
    /// so adding to a 3-item list returns index 3.
    /// </summary>
    public static AnnotatedSettingsItem AddItem(AnnotatedSettingsGroup group, AnnotatedSettingsItemType itemType)
    {
        var settings = GetCurrent(group);
        if (settings is not System.Collections.IList list)
            throw new InvalidOperationException($"Settings group '{group.Name}' is not a ComponentSettingsList.");

        var item = itemType.Type.CreateInstance();
        list.Add(item);
        settings.Save();
        return new AnnotatedSettingsItem(list.Count - 1, item);
    }

    public static void RemoveItem(AnnotatedSettingsGroup group, AnnotatedSettingsItem item)
    {
        var settings = GetCurrent(group);
        if (settings is not System.Collections.IList list)
            throw new InvalidOperationException($"Settings group '{group.Name}' is not a ComponentSettingsList.");
        // Items are known only by index, so an index from an earlier enumeration may name another
        // element after a removal. An index outside the list throws instead of doing nothing.
        if (item.Index < 0 || item.Index >= list.Count)
            throw new InvalidOperationException($"Settings item {item.Index} no longer exists in '{group.Name}'.");

        list.RemoveAt(item.Index);
        settings.Save();
    }

    /// <summary>
    /// Null slots are skipped but keep their original positions, so [a, null, b] yields items with
    /// indexes 0 and 2.
    /// </summary>
    public static IReadOnlyList<AnnotatedSettingsItem> EnumerateItems(AnnotatedSettingsGroup group)
    {
        if (GetCurrent(group) is not System.Collections.IList list)
            return Array.Empty<AnnotatedSettingsItem>();

        var result = new List<AnnotatedSettingsItem>();
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is { } instance)
                result.Add(new AnnotatedSettingsItem(i, instance));
        }
        return result;
    }

    public static AnnotatedSettingsDocument OpenItem(AnnotatedSettingsGroup group, AnnotatedSettingsItem item)
    {
        var settings = GetCurrent(group);
        if (settings is not System.Collections.IList list)
            throw new InvalidOperationException($"Settings group '{group.Name}' is not a ComponentSettingsList.");
        // A null slot counts as missing, matching how EnumerateItems skips nulls.
        if (item.Index < 0 || item.Index >= list.Count || list[item.Index] == null)
            throw new InvalidOperationException($"Settings item {item.Index} no longer exists in '{group.Name}'.");

        // The element is re-read from the live list, so the document targets the current object
        // even if the passed item holds an older instance.
        var current = new AnnotatedSettingsItem(item.Index, list[item.Index]!);
        return new AnnotatedSettingsDocument(group, settings, current.Instance, current);
    }

    /// <summary>
    /// Every public operation fetches the settings through here, so each call works on the current
    /// instance, and a null result becomes an exception naming the group.
    /// </summary>
    static ComponentSettings GetCurrent(AnnotatedSettingsGroup group)
    {
        return ComponentSettings.GetCurrent(group.Type) ?? throw new InvalidOperationException($"Could not load settings group '{group.Name}'.");
    }

    /// <summary>
    /// Walks from the group's runtime type up through its base types to the closed
    /// ComponentSettingsList&lt;,&gt;. It returns null when the descriptor is not a TypeData or no
    /// such base exists.
    /// </summary>
    static Type? GetContainedItemType(AnnotatedSettingsGroup group)
    {
        for (var type = (group.Type as TypeData)?.Type; type != null; type = type.BaseType)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ComponentSettingsList<,>))
                return type.GetGenericArguments()[1];
        }
        return null;
    }

    /// <summary>
    /// Collections that are not multi-select get a header row at depth 0. Collections with scalar
    /// elements also get one depth-2 row per element, such as "Items[0]". Enabled&lt;T&gt; members
    /// become two rows keyed by the member, and every other member becomes one depth-0 row.
    /// </summary>
    public static IReadOnlyList<AnnotatedSettingsRow> BuildRows(AnnotationCollection root)
    {
        var rows = new List<AnnotatedSettingsRow>();
        foreach (var member in EditableMembers(root))
        {
            var info = member.Get<IMemberAnnotation>().Member;
            var display = info.GetDisplayAttribute();
            string name = display.Name;
            string description = display.Description ?? string.Empty;
            var collection = member.Get<ICollectionAnnotation>();
            // Members with a multi-select proxy are not expanded and fall through to the Enabled
            // check and the plain row.
            if (collection is not null && member.Get<IMultiSelectAnnotationProxy>() == null)
            {
                var objectCollection = HasObjectElements(collection);
                // Object-element collections get only this header here; BuildCollectionGrid builds
                // their contents.
                rows.Add(new AnnotatedSettingsRow(name, name, description, member, [], 0, true, objectCollection, member, name));
                if (!objectCollection)
                {
                    int index = 0;
                    foreach (var element in collection.AnnotatedElements)
                    {
                        rows.Add(new AnnotatedSettingsRow($"{name}[{index}]", $"[{index}]", description, element, [member], 2, false, false, member, name, index));
                        index++;
                    }
                }
            }
            else if (TryGetEnabledMembers(member, info) is var pair && pair is not null)
            {
                var (enabled, value) = pair.Value;
                var key = new[] { member };
                rows.Add(new AnnotatedSettingsRow(name, name, description, enabled, key, 0));
                rows.Add(new AnnotatedSettingsRow($"{name}.Value", "Value", description, value, key, 2));
            }
            else
            {
                rows.Add(new AnnotatedSettingsRow(name, name, description, member, [], 0));
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns null unless the member's type is a closed Enabled&lt;T&gt; and both the IsEnabled
    /// and Value sub-annotations are found.
    /// </summary>
    static (AnnotationCollection Enabled, AnnotationCollection Value)? TryGetEnabledMembers(AnnotationCollection member, OpenTap.IMemberData info)
    {
        if (info.TypeDescriptor is not TypeData { Type.IsGenericType: true } enabledType || enabledType.Type.GetGenericTypeDefinition() != typeof(Enabled<>))
            return null;
        var members = member.Get<IMembersAnnotation>()?.Members;
        if (members is null)
            return null;

        static AnnotationCollection? Find(string memberName, ref IEnumerable<AnnotationCollection> members) =>
            members.FirstOrDefault(m => m.Get<IMemberAnnotation>()?.Member.Name == memberName);

        var enabled = Find("IsEnabled", ref members);
        if (enabled is null)
            return null;
        var value = Find("Value", ref members);
        if (value is null)
            return null;
        return (enabled, value);
    }

    /// <summary>
    /// The columns are the editable members' display names in first-seen order across all elements.
    /// Each cell's path has the form "Items[1].Port", built from the collection's base path, or
    /// from the row path when there is none.
    /// </summary>
    public static AnnotatedSettingsCollectionGrid? BuildCollectionGrid(AnnotatedSettingsRow row)
    {
        if (!row.IsObjectCollection || row.CollectionOwner?.Get<ICollectionAnnotation>() is not { } collection)
            return null;

        var columns = new List<string>();
        var cells = new List<IReadOnlyList<AnnotatedSettingsRow>>();
        var elementIndex = 0;
        foreach (var element in collection.AnnotatedElements)
        {
            var fields = new Dictionary<string, AnnotatedSettingsRow>(StringComparer.Ordinal);
            foreach (var field in EditableMembers(element))
            {
                var fieldInfo = field.Get<IMemberAnnotation>().Member;
                var display = fieldInfo.GetDisplayAttribute();
                var columnName = display.Name;
                if (!columns.Contains(columnName, StringComparer.Ordinal))
                    columns.Add(columnName);
                fields[columnName] = new AnnotatedSettingsRow(
                    $"{row.CollectionBasePath ?? row.Path}[{elementIndex}].{columnName}",
                    columnName,
                    display.Description ?? string.Empty,
                    field,
                    [element, row.CollectionOwner!],
                    0,
                    false,
                    false,
                    row.CollectionOwner,
                    row.CollectionBasePath ?? row.Path,
                    elementIndex);
            }
            // Later elements can still add columns, so rows built earlier may be shorter than the
            // final column list. If element 0 has only A and element 1 has A and B, row 0 is [A]
            // here and is padded to [A, null] below.
            cells.Add(columns.Select(c => fields.TryGetValue(c, out var cell) ? cell : null!).ToList());
            elementIndex++;
        }
        // With no columns, each element still has an entry in cells, as an empty list.
        if (columns.Count == 0)
            return new AnnotatedSettingsCollectionGrid(row, Array.Empty<string>(), cells);
        for (var i = 0; i < cells.Count; i++)
        {
            if (cells[i].Count != columns.Count)
            {
                var padded = cells[i].ToList();
                while (padded.Count < columns.Count) padded.Add(null!);
                cells[i] = padded;
            }
        }
        return new AnnotatedSettingsCollectionGrid(row, columns, cells);
    }

    /// <summary>
    /// Keeps visible members that are writable or explicitly Browsable(true), plus methods that
    /// carry Browsable(true) or a Display attribute. Read-only properties without either attribute
    /// are dropped.
    /// </summary>
    static IEnumerable<AnnotationCollection> EditableMembers(AnnotationCollection obj)
    {
        return VisibleMembers(obj).Where(member =>
        {
            var info = member.Get<IMemberAnnotation>()?.Member;
            return info is not null && (info.Writable || IsExplicitlyBrowsable(info) || IsVisibleActionMember(member, info));
        });
    }

    /// <summary>
    /// Skips members that are Browsable(false), XmlIgnore members unless they are Browsable(true),
    /// members whose IEnabledAnnotation reports them disabled, and members with a blank display
    /// name.
    /// </summary>
    static IEnumerable<AnnotationCollection> VisibleMembers(AnnotationCollection obj)
    {
        foreach (var member in obj.Get<IMembersAnnotation>()?.Members ?? Enumerable.Empty<AnnotationCollection>())
        {
            var info = member.Get<IMemberAnnotation>()?.Member;
            if (info is null)
                continue;
            if (info.GetAttribute<BrowsableAttribute>() is { Browsable: false })
                continue;
            if (info.GetAttribute<XmlIgnoreAttribute>() is not null && !IsExplicitlyBrowsable(info))
                continue;
            var enabled = member.Get<IEnabledAnnotation>();
            if (enabled is { IsEnabled: false })
                continue;
            if (string.IsNullOrWhiteSpace(info.GetDisplayAttribute().Name))
                continue;
            yield return member;
        }
    }

    static bool IsExplicitlyBrowsable(OpenTap.IMemberData info) => info.GetAttribute<BrowsableAttribute>() is { Browsable: true };

    static bool IsVisibleActionMember(AnnotationCollection member, OpenTap.IMemberData info) =>
        member.Get<IMethodAnnotation>() is not null && (IsExplicitlyBrowsable(info) || info.GetAttribute<DisplayAttribute>() is not null);

    /// <summary>
    /// Only the first element is inspected: it must expose members and have no string-value
    /// annotation. An empty collection returns false.
    /// </summary>
    static bool HasObjectElements(ICollectionAnnotation collection)
    {
        var first = collection.AnnotatedElements?.FirstOrDefault();
        return first?.Get<IMembersAnnotation>() is not null && first.Get<IStringValueAnnotation>() is null;
    }

    /// <summary>
    /// Secure strings come out as a fixed mask or empty text and never as their content. Otherwise
    /// the method tries, in order, the string value, the read-only string, an item count for
    /// collections and finally ToString.
    /// </summary>
    public static string CurrentValueText(AnnotationCollection member)
    {
        if (member.Get<IMemberAnnotation>() is { } meta && meta.Member.TypeDescriptor.DescendsTo(typeof(SecureString)))
        {
            return member.Get<IObjectValueAnnotation>()?.Value is SecureString s && s.Length > 0 ? "********" : string.Empty;
        }
        if (member.Get<IStringValueAnnotation>()?.Value is { } text)
            return text;
        if (member.Get<IStringReadOnlyValueAnnotation>()?.Value is { } readOnly)
            return readOnly;
        if (member.Get<ICollectionAnnotation>() is { } collection)
            return $"{collection.AnnotatedElements.Count()} items";
        return member.Get<IObjectValueAnnotation>()?.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Booleans always yield "False" and "True". Otherwise the proxy's values come first and then
    /// the raw available values. A source that yields an empty list is passed over, and null means
    /// no source gave any value.
    /// </summary>
    public static List<string>? AllowedValues(AnnotationCollection member)
    {
        var meta = member.Get<IMemberAnnotation>();
        var type = meta?.Member.TypeDescriptor;
        if (type is not null && IsBoolType(type))
            return [bool.FalseString, bool.TrueString];
        var proxy = member.Get<IAvailableValuesAnnotationProxy>();
        if (proxy?.AvailableValues is not null)
        {
            var values = proxy.AvailableValues
                .Select(v => v.Get<IStringReadOnlyValueAnnotation>()?.Value ?? v.Get<IObjectValueAnnotation>()?.Value?.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s!)
                .ToList();
            if (values.Count > 0)
                return values;
        }
        var annotation = member.Get<IAvailableValuesAnnotation>();
        if (annotation?.AvailableValues is not null)
        {
            var values = annotation.AvailableValues.Cast<object>().Where(v => v != null).Select(v => v.ToString()!).ToList();
            if (values.Count > 0)
                return values;
        }
        return null;
    }

    /// <summary>
    /// Matches only System.Bool itself, so a nullable bool does not get the fixed False/True list.
    /// </summary>
    static bool IsBoolType(OpenTap.ITypeData? type)
    {
        return type is TypeData { Type: { } actualType } && actualType == typeof(bool);
    }
}
