/*
 * Turns either a tool object or a raw method into a JSON-schema object that describes its
 * parameters, and returns it as a standalone JsonElement. For a tool object, the code walks
 * OpenTAP annotations. BuildObjectSchema keeps writable, visible and enabled members,
 * BuildMemberSchema prefers an available-values enum, and ApplyType maps the CLR type, collection
 * or nested members, calling back into BuildObjectSchema for nested objects and array items. For a
 * method, ClrSchema maps each parameter from its CLR type alone and skips injected context and
 * cancellation parameters. Both paths first build nested dictionaries and lists, then serialize
 * and reparse them.
 */
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Builds an <see cref="ITool"/>'s parameter JSON-schema from OpenTAP's annotation system.
/// This gives tools nested dictionaries/lists/objects out of the box and skips disabled members.
/// </summary>
public static class AnnotationSchemaGenerator
{
    public static JsonElement Generate(object tool)
    {
        // Annotating captures the tool's current member values and enabled states, so the schema
        // reflects this instance as it is at call time; IsRequired later compares those values
        // against type defaults.
        var annotation = AnnotationCollection.Annotate(tool);
        var schema = BuildObjectSchema(annotation);
        // Serializing the dictionary tree and parsing it again yields a JsonElement; Clone
        // detaches that element from the temporary JsonDocument so the result stays valid on its
        // own.
        return JsonDocument.Parse(JsonSerializer.Serialize(schema)).RootElement.Clone();
    }

    /// <summary>
    /// Builds a parameter schema for a raw method,
    /// using [Display] names and descriptions, [Required], and nullability.
    /// </summary>
    public static JsonElement Generate(MethodInfo method)
    {
        ArgumentNullException.ThrowIfNull(method);
        var properties = new Dictionary<string, object?>();
        var required = new List<string>();
        var nullability = new NullabilityInfoContext();
        // ToolCallContext and CancellationToken parameters are supplied by the caller at
        // invocation, so they never appear in the schema.
        foreach (var parameter in method.GetParameters().Where(p => !IsInjected(p.ParameterType)))
        {
            var display = parameter.GetCustomAttribute<DisplayAttribute>();
            var name = string.IsNullOrEmpty(display?.Name) ? parameter.Name! : display.Name!;
            var schema = ClrSchema(parameter.ParameterType);
            if (!string.IsNullOrEmpty(display?.Description))
                schema["description"] = display.Description;
            properties[name] = schema;
            // For example, `int count` is required, `int count = 3` and `int? count` are optional,
            // and `string? text` is optional while `string text` is required unless nullability
            // reads otherwise.
            if (IsRequired(parameter, nullability))
                required.Add(name);
        }
        var root = new Dictionary<string, object?> { ["type"] = "object", ["properties"] = properties };
        // The "required" key is omitted entirely when empty rather than written as an empty array.
        if (required.Count > 0)
            root["required"] = required;
        return JsonDocument.Parse(JsonSerializer.Serialize(root)).RootElement.Clone();
    }

    private static Dictionary<string, object?> BuildObjectSchema(AnnotationCollection obj)
    {
        var properties = new Dictionary<string, object?>();
        var required = new List<string>();

        // When there is no members annotation, the result is an object schema with empty
        // properties.
        foreach (var member in obj.Get<IMembersAnnotation>()?.Members ?? Enumerable.Empty<AnnotationCollection>())
        {
            var data = member.Get<IMemberAnnotation>()?.Member;
            // IsInput drops read-only members, [Browsable(false)] members and [XmlIgnore] members.
            if (data == null || !ToolReflection.IsInput(data)) continue;
            var display = ToolReflection.GetInputDisplay(data);
            var enabled = member.Get<IEnabledAnnotation>();
            // A member without an enabled annotation counts as enabled; only an explicit IsEnabled
            // of false hides it.
            if (enabled != null && !enabled.IsEnabled) continue;
            var name = display.Name;

            properties[name] = BuildMemberSchema(member, display);
            // Required is inferred from the current value: an int member holding 0 or a string
            // that is null or empty is required, while one holding 5 or "abc", or any member
            // carrying [DefaultValue], is optional.
            if (IsRequired(member, data))
                required.Add(name);
        }

        var schema = new Dictionary<string, object?> { ["type"] = "object", ["properties"] = properties };
        if (required.Count > 0)
            schema["required"] = required;
        return schema;
    }

    private static Dictionary<string, object?> BuildMemberSchema(AnnotationCollection member, DisplayAttribute display)
    {
        var schema = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(display.Description))
            schema["description"] = display.Description;

        // Dynamic enum from the member's available values.
        var available = member.Get<IAvailableValuesAnnotation>();
        if (available?.AvailableValues is { } values)
        {
            // Null entries are dropped and the rest are stringified; if nothing remains, the code
            // falls through to ordinary type mapping.
            var items = values.Cast<object?>().Where(v => v != null).Select(v => v!.ToString()!).ToList();
            if (items.Count > 0)
            {
                schema["type"] = "string";
                schema["enum"] = items;
                return schema;
            }
        }

        var typeData = member.Get<IMemberAnnotation>()?.Member?.TypeDescriptor;
        ApplyType(schema, typeData, member);
        return schema;
    }

    /// <summary>
    /// Writes "type"/"items"/"properties"/"additionalProperties" into the schema based on
    /// the member's CLR type / collection / members annotations.
    /// </summary>
    private static void ApplyType(Dictionary<string, object?> schema, ITypeData? typeData, AnnotationCollection member)
    {
        // Only TypeData descriptors that carry a CLR type get the scalar, enum or dictionary
        // mappings; other descriptors go straight to the collection and members checks.
        if (typeData is TypeData { Type: { } type })
        {
            if (type == typeof(bool)) { schema["type"] = "boolean"; return; }
            if (IsInteger(type)) { schema["type"] = "integer"; return; }
            if (IsNumber(type)) { schema["type"] = "number"; return; }
            if (type == typeof(string)) { schema["type"] = "string"; return; }
            // The enum lists member names, not numeric values.
            if (type.IsEnum) { schema["type"] = "string"; schema["enum"] = Enum.GetNames(type); return; }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                // The value type (when knowable) drives the value schema.
                schema["type"] = "object";
                // The second generic argument is the value type, so Dictionary<string,int> gives
                // integer values; a non-generic dictionary yields null here, which ScalarSchema
                // maps to string.
                var valueType = type.IsGenericType ? type.GetGenericArguments().ElementAtOrDefault(1) : null;
                schema["additionalProperties"] = ScalarSchema(valueType);
                return;
            }
        }

        // This runs after the string check above, so strings, though enumerable, never become
        // arrays.
        var collection = member.Get<ICollectionAnnotation>();
        if (collection != null)
        {
            schema["type"] = "array";
            // NewElement provides a prototype element annotation whose type shapes "items"; when
            // it returns null, the array has no items schema.
            var element = collection.NewElement();
            if (element != null) schema["items"] = BuildItemSchema(element);
            return;
        }

        // Member with nested members: inline its object schema.
        if (member.Get<IMembersAnnotation>() != null)
        {
            // The nested schema's type, properties and required keys are merged into this member's
            // schema, keeping the description set earlier.
            var obj = BuildObjectSchema(member);
            foreach (var kv in obj)
                schema[kv.Key] = kv.Value;
            return;
        }

        // Anything not recognised falls back to a plain string.
        schema["type"] = "string";
    }

    /// <summary>
    /// A null type or any non-scalar type maps to string.
    /// </summary>
    private static Dictionary<string, object?> ScalarSchema(Type? t)
    {
        if (t == typeof(bool)) return new() { ["type"] = "boolean" };
        if (t != null && IsInteger(t)) return new() { ["type"] = "integer" };
        if (t != null && IsNumber(t)) return new() { ["type"] = "number" };
        return new() { ["type"] = "string" };
    }

    private static object BuildItemSchema(AnnotationCollection element)
    {
        // The element's member descriptor is tried first, then its reflection info.
        var type = (element.Get<IMemberAnnotation>()?.Member?.TypeDescriptor as TypeData)?.Type
            ?? (element.Get<IReflectionAnnotation>()?.ReflectionInfo as TypeData)?.Type;
        if (type == typeof(string)) return new Dictionary<string, object?> { ["type"] = "string" };
        if (type == typeof(bool)) return new Dictionary<string, object?> { ["type"] = "boolean" };
        if (type != null && IsInteger(type)) return new Dictionary<string, object?> { ["type"] = "integer" };
        if (type != null && IsNumber(type)) return new Dictionary<string, object?> { ["type"] = "number" };
        // Elements that have members get a full object schema; everything else falls back to
        // string.
        if (element.Get<IMembersAnnotation>() != null)
            return BuildObjectSchema(element);
        return new Dictionary<string, object?> { ["type"] = "string" };
    }

    internal static bool IsInjected(Type type) =>
        type == typeof(ToolCallContext) || type == typeof(CancellationToken);

    /// <summary>
    /// The checks run in order: [Required] always wins, then a default value or Nullable&lt;T&gt;
    /// makes the parameter optional, and otherwise the reference nullability annotation decides. A
    /// shared context can be passed in across parameters.
    /// </summary>
    internal static bool IsRequired(ParameterInfo parameter, NullabilityInfoContext? nullability = null)
    {
        if (parameter.GetCustomAttribute<RequiredAttribute>() != null)
            return true;
        if (parameter.HasDefaultValue || Nullable.GetUnderlyingType(parameter.ParameterType) != null)
            return false;
        var info = (nullability ?? new NullabilityInfoContext()).Create(parameter);
        return info.ReadState != NullabilityState.Nullable;
    }

    /// <summary>Normal .NET CLR type → JSON-schema node (used for raw-method tools).</summary>
    private static Dictionary<string, object?> ClrSchema(Type type)
    {
        // Nullable<T> is unwrapped first, so int? maps to integer.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(bool))
            return new() { ["type"] = "boolean" };
        if (IsInteger(type))
            return new() { ["type"] = "integer" };
        if (IsNumber(type))
            return new() { ["type"] = "number" };
        if (type == typeof(string) || type == typeof(char) || type == typeof(Guid)
            || type == typeof(Uri) || type == typeof(DateTime) || type == typeof(DateTimeOffset))
            return new() { ["type"] = "string" };
        if (type.IsEnum)
            return new() { ["type"] = "string", ["enum"] = Enum.GetNames(type) };
        if (typeof(IDictionary).IsAssignableFrom(type))
        {
            var valueType = type.IsGenericType ? type.GetGenericArguments().ElementAtOrDefault(1) : null;
            // A non-generic dictionary gets an empty value schema, which allows any value; this
            // differs from the annotation path, which uses string.
            return new() { ["type"] = "object", ["additionalProperties"] = valueType is null ? new Dictionary<string, object?>() : ClrSchema(valueType) };
        }
        // Arrays use their element type and generic enumerables use their first generic argument,
        // so List<int> becomes an array of integer.
        var element = type.IsArray ? type.GetElementType()
            : type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type)
                ? type.GetGenericArguments().FirstOrDefault() : null;
        if (element != null)
            return new() { ["type"] = "array", ["items"] = ClrSchema(element) };
        var properties = new Dictionary<string, object?>();
        // Remaining types become objects built from their public readable and writable instance
        // properties, with no "required" list.
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
        {
            var display = prop.GetCustomAttribute<DisplayAttribute>();
            var name = string.IsNullOrEmpty(display?.Name) ? prop.Name : display.Name!;
            var nested = ClrSchema(prop.PropertyType);
            if (!string.IsNullOrEmpty(display?.Description))
                nested["description"] = display.Description;
            properties[name] = nested;
        }
        return new() { ["type"] = "object", ["properties"] = properties };
    }

    private static bool IsRequired(AnnotationCollection member, IMemberData memberData)
    {
        if (memberData.GetAttribute<DefaultValueAttribute>() != null)
            return false;
        var type = (memberData.TypeDescriptor as TypeData)?.Type;
        if (type == null) return true;

        var value = member.Get<IObjectValueAnnotation>()?.Value;
        // Value types are compared against their zero value (for example, false for bool);
        // reference types are compared against null.
        var defaultValue = type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type == typeof(string))
            return string.IsNullOrEmpty(value as string);
        return Equals(value, defaultValue);
    }

    /// <summary>
    /// char is absent here; ClrSchema maps it to string explicitly.
    /// </summary>
    private static bool IsInteger(Type t) =>
        t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
        || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);

    private static bool IsNumber(Type t) =>
        t == typeof(double) || t == typeof(float) || t == typeof(decimal);
}
