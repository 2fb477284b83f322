/*
 * Writes model-supplied JSON arguments onto an object's input members and then checks the object's
 * validation rules. Bind maps each input member by its display name and converts values through
 * Convert. Convert handles strings, booleans, enums, numeric types, arrays and lists itself, and
 * falls back to System.Text.Json for any other type. The first unknown name or conversion failure
 * stops binding and returns an error string, while members already set keep their new values.
 */
using System.Collections;
using System.Text.Json;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Binds model-supplied arguments onto an annotated object's input properties (keyed by
/// their <see cref="DisplayAttribute.Name"/>) and reports the object's validation errors.
/// </summary>
public static class AnnotationArgumentBinder
{
    /// <summary>
    /// Used only by the fallback deserialization; case-insensitive matching applies to properties
    /// of nested objects.
    /// </summary>
    static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Sets each recognized argument and validates. Returns null when bound, or an error.</summary>
    public static string? Bind(object tool, JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
            return "Error: tool arguments must be a JSON object";

        AnnotationCollection? annotation = AnnotationCollection.Annotate(tool);
        var members = annotation.Get<IMembersAnnotation>()?.Members ?? Enumerable.Empty<AnnotationCollection>();
        // The dictionary uses the default case-sensitive comparer, so argument names must match
        // display names exactly; a later member with the same display name replaces an earlier
        // one.
        var inputs = new Dictionary<string, (AnnotationCollection Member, IMemberData Data)>();
        foreach (AnnotationCollection member in members)
        {
            IMemberData? data = member.Get<IMemberAnnotation>()?.Member;
            if (data == null || !ToolReflection.IsInput(data))
                continue;
            DisplayAttribute display = ToolReflection.GetInputDisplay(data);
            inputs[display.Name] = (member, data);
        }

        foreach (JsonProperty argument in arguments.EnumerateObject())
        {
            // An unrecognized argument rejects the whole call rather than being ignored.
            if (!inputs.TryGetValue(argument.Name, out var input))
                return $"Error: unknown argument '{argument.Name}'";
            // Members whose type is not a plain reflected type are skipped silently.
            if ((input.Data.TypeDescriptor as TypeData)?.Type is not Type type)
                continue;
            try
            {
                object? value = Convert(argument.Value, type);
                input.Data.SetValue(tool, value);
            }
            catch (Exception ex)
            {
                return $"Error: invalid value for '{argument.Name}': {ex.Message}";
            }
        }

        // Rules are checked after every argument is set, so they see the combined values. A
        // failing rule with an empty message is dropped and does not by itself cause an error.
        if (tool is IValidatingObject validating)
        {
            var errors = validating.Rules
                .Where(r => !r.IsValid())
                .Select(r => r.ErrorMessage)
                .Where(m => !string.IsNullOrEmpty(m))
                .ToList();
            if (errors.Count > 0)
                return "Error: invalid arguments: " + string.Join("; ", errors);
        }
        return null;
    }

    static object? Convert(JsonElement value, Type target)
    {
        // JSON null is mapped to null only for string; for the other primitives below, the Get
        // calls throw on a wrong kind, and Bind reports that as an invalid value.
        if (target == typeof(string))
            return value.ValueKind == JsonValueKind.Null ? null : value.GetString();
        if (target == typeof(bool)) return value.GetBoolean();
        // Enums are parsed by name, ignoring case; a numeric JSON value makes GetString throw.
        if (target.IsEnum) return Enum.Parse(target, value.GetString() ?? "", true);
        if (target == typeof(int)) return value.GetInt32();
        if (target == typeof(long)) return value.GetInt64();
        if (target == typeof(short)) return value.GetInt16();
        if (target == typeof(byte)) return value.GetByte();
        if (target == typeof(double)) return value.GetDouble();
        if (target == typeof(float)) return value.GetSingle();
        if (target == typeof(decimal)) return value.GetDecimal();
        // String is also IEnumerable, but the check above catches it first. The element type is
        // the array element, else the first generic argument, else string. For example, List<int>
        // with [1,2] converts each item recursively and builds a new List<int>.
        if (typeof(IEnumerable).IsAssignableFrom(target) && value.ValueKind == JsonValueKind.Array)
        {
            Type element = target.IsArray
                ? target.GetElementType()!
                : target.IsGenericType
                    ? target.GetGenericArguments().FirstOrDefault() ?? typeof(string)
                    : typeof(string);
            object?[] items = value.EnumerateArray().Select(e => Convert(e, element)).ToArray();
            if (target.IsArray)
            {
                Array result = Array.CreateInstance(element, items.Length);
                // CopyTo writes the boxed items into the typed array, which fails if an item does
                // not match the element type.
                items.CopyTo(result, 0);
                return result;
            }
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element))!;
            foreach (object? item in items)
                list.Add(item);
            return list;
        }
        // Any other type is deserialized from the element's raw JSON text.
        return JsonSerializer.Deserialize(value.GetRawText(), target, _jsonOptions);
    }
}
