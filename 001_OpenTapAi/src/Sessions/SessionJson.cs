/*
 * Converts conversation messages, their content blocks and loosely typed session context values to
 * and from tagged JSON. ContentBlockJsonConverter stores each block as an object whose "kind"
 * property names its subtype. MessageJsonConverter stores the role, the hidden flag and a content
 * array, and hands each block back to the serializer. SessionJson.Options registers all three
 * converters in one instance, and nested blocks (including those inside a tool result) only
 * round-trip when that instance is passed down. SessionItemValueJsonConverter covers values
 * declared as object by wrapping them in a "$type"/"$value" envelope, and reads untagged JSON as
 * plain dictionaries, lists and primitives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Sessions;

public sealed class ContentBlockJsonConverter : JsonConverter<ContentBlock>
{
    /// <summary>
    /// Private options used only for FileMediaType, so the enum is written and read by name
    /// whatever options the caller passed.
    /// </summary>
    private static readonly JsonSerializerOptions FileMediaTypeOptions = new()
    {
        Converters = { new JsonStringEnumConverter<FileMediaType>() }
    };

    public override ContentBlock Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // Buffering the value in a JsonDocument lets properties be read in any order, so "kind"
        // need not come first. A missing required property makes GetProperty throw, and a JSON
        // null string becomes "".
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A null or unrecognised kind reaches the throwing arm. In a tool result, "isError" is
        // optional and is false when absent.
        var kind = root.GetProperty("kind").GetString();
        return kind switch
        {
            "text" => new ContentBlock.Text(root.GetProperty("value").GetString() ?? ""),
            "reasoning" => new ContentBlock.Reasoning(root.GetProperty("value").GetString() ?? ""),
            "image" => new ContentBlock.Image(
                root.GetProperty("mediaType").GetString() ?? "",
                root.GetProperty("base64Data").GetString() ?? ""),
            "file" => new ContentBlock.File(
                root.GetProperty("fileName").GetString() ?? "",
                JsonSerializer.Deserialize<FileMediaType>(root.GetProperty("mediaType"), FileMediaTypeOptions),
                root.GetProperty("base64Data").GetString() ?? ""),
            "toolUse" => new ContentBlock.ToolUse(
                root.GetProperty("id").GetString() ?? "",
                root.GetProperty("name").GetString() ?? "",
                root.GetProperty("argumentsJson").GetString() ?? ""),
            "toolResult" => new ContentBlock.ToolResult(
                root.GetProperty("toolUseId").GetString() ?? "",
                ReadToolResultContent(root.GetProperty("content"), options),
                root.TryGetProperty("isError", out var isError) && isError.GetBoolean()),
            _ => throw new JsonException($"Unknown ContentBlock kind '{kind}'.")
        };
    }

    /// <summary>
    /// Accepts the array form that Write produces and also a bare string, which becomes one Text
    /// block: "content": "ok" yields [Text("ok")]. Array elements go through the caller's options,
    /// so a JSON null element or a missing ContentBlock converter fails here.
    /// </summary>
    private static IReadOnlyList<ContentBlock> ReadToolResultContent(JsonElement content, JsonSerializerOptions options)
    {
        return content.ValueKind switch
        {
            JsonValueKind.Array => content.EnumerateArray()
                .Select(x => JsonSerializer.Deserialize<ContentBlock>(x, options) ?? throw new JsonException("Invalid tool result content."))
                .ToList(),
            JsonValueKind.String => [new ContentBlock.Text(content.GetString() ?? "")],
            _ => throw new JsonException("Tool result content must be a string or array.")
        };
    }

    /// <summary>
    /// Each subtype writes "kind" first and then exactly the property names Read looks up.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ContentBlock value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        switch (value)
        {
            case ContentBlock.Text text:
                writer.WriteString("kind", "text");
                writer.WriteString("value", text.Value);
                break;
            case ContentBlock.Reasoning reasoning:
                writer.WriteString("kind", "reasoning");
                writer.WriteString("value", reasoning.Value);
                break;
            case ContentBlock.Image image:
                writer.WriteString("kind", "image");
                writer.WriteString("mediaType", image.MediaType);
                writer.WriteString("base64Data", image.Base64Data);
                break;
            case ContentBlock.File file:
                writer.WriteString("kind", "file");
                writer.WriteString("fileName", file.FileName);
                writer.WritePropertyName("mediaType");
                // Uses the same string-enum options as Read, so the stored media type is a name
                // rather than a number.
                JsonSerializer.Serialize(writer, file.MediaType, FileMediaTypeOptions);
                writer.WriteString("base64Data", file.Base64Data);
                break;
            case ContentBlock.ToolUse toolUse:
                writer.WriteString("kind", "toolUse");
                writer.WriteString("id", toolUse.Id);
                writer.WriteString("name", toolUse.Name);
                writer.WriteString("argumentsJson", toolUse.ArgumentsJson);
                break;
            case ContentBlock.ToolResult toolResult:
                writer.WriteString("kind", "toolResult");
                writer.WriteString("toolUseId", toolResult.ToolUseId);
                writer.WritePropertyName("content");
                writer.WriteStartArray();
                // Tool result content is always written as an array, even for a single text block.
                // "isError" is written even when false.
                foreach (var contentBlock in toolResult.Content)
                    JsonSerializer.Serialize(writer, contentBlock, options);
                writer.WriteEndArray();
                writer.WriteBoolean("isError", toolResult.IsError);
                break;
            default:
                // An unlisted ContentBlock subtype fails here rather than producing an object with
                // no "kind".
                throw new JsonException($"Unknown ContentBlock type '{value.GetType().Name}'.");
        }
        writer.WriteEndObject();
    }
}

public sealed class MessageJsonConverter : JsonConverter<Message>
{
    public override Message Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Only "user" and "assistant" are accepted; any other value, or null, throws.
        var roleName = root.GetProperty("role").GetString();
        var role = roleName switch
        {
            "user" => MessageRole.User,
            "assistant" => MessageRole.Assistant,
            _ => throw new JsonException($"Unknown MessageRole '{roleName}'.")
        };
        // A missing "content" property gives an empty message. A null array element is skipped
        // here, whereas inside tool result content it throws. A present "content" that is not an
        // array makes EnumerateArray throw.
        var content = new List<ContentBlock>();
        if (root.TryGetProperty("content", out var contentElement))
        {
            foreach (var block in contentElement.EnumerateArray())
            {
                var parsed = JsonSerializer.Deserialize<ContentBlock>(block, options);
                if (parsed != null)
                    content.Add(parsed);
            }
        }

        // "isHidden" is optional and defaults to false.
        return new Message(role, content)
        {
            IsHidden = root.TryGetProperty("isHidden", out var isHidden) && isHidden.GetBoolean()
        };
    }

    public override void Write(Utf8JsonWriter writer, Message value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Any role other than User is written as "assistant", so only two roles survive a round
        // trip.
        writer.WriteString("role", value.Role == MessageRole.User ? "user" : "assistant");
        writer.WriteBoolean("isHidden", value.IsHidden);
        writer.WritePropertyName("content");
        writer.WriteStartArray();
        foreach (var block in value.Content)
            JsonSerializer.Serialize(writer, block, options);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}

public static class SessionJson
{
    /// <summary>
    /// Created once and shared. Both reading and writing must use this instance so the converters
    /// can reach one another for nested values.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Output is indented, and null-valued properties are still written rather than omitted.
        return new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Converters =
            {
                new ContentBlockJsonConverter(),
                new MessageJsonConverter(),
                new SessionItemValueJsonConverter()
            }
        };
    }
}

/// <summary>
/// Applies wherever the declared type is object, recording the runtime type so the value
/// deserializes back to that type rather than to a JsonElement.
/// </summary>
internal sealed class SessionItemValueJsonConverter : JsonConverter<object>
{
    private const string TypeProperty = "$type";
    private const string ValueProperty = "$value";

    public override object Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Only an object holding both "$type" and "$value" counts as an envelope. Anything else,
        // including an object with just one of the two, is read structurally by ReadValue.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(TypeProperty, out var typeElement) &&
            root.TryGetProperty(ValueProperty, out var valueElement))
        {
            var typeName = typeElement.GetString()
                ?? throw new JsonException("Session context item type cannot be null.");
            // The stored assembly-qualified name is resolved with Type.GetType. Because
            // throwOnError is false, an unloadable name returns null and is reported as a
            // JsonException.
            var itemType = System.Type.GetType(typeName, throwOnError: false)
                ?? throw new JsonException($"Session context item type '{typeName}' could not be loaded.");
            // Deserializing the empty "$value" as object would come back through this converter
            // and yield an empty dictionary, so a fresh object instance is returned instead.
            if (itemType == typeof(object))
                return new object();

            return JsonSerializer.Deserialize(valueElement, itemType, options)
                ?? throw new JsonException($"Session context item of type '{typeName}' cannot be null.");
        }

        return ReadValue(root) ?? throw new JsonException("Session context items cannot be null.");
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // The envelope records the runtime type. For example, a boxed int 5 becomes {"$type":
        // <Int32's assembly-qualified name>, "$value": 5}.
        var type = value.GetType();
        var typeName = type.AssemblyQualifiedName
            ?? throw new JsonException($"Session context item type '{type}' has no assembly-qualified name.");
        writer.WriteStartObject();
        writer.WriteString(TypeProperty, typeName);
        writer.WritePropertyName(ValueProperty);
        // A plain object is written as {}, because serializing it as type object would reenter
        // this Write and recurse without end.
        if (type == typeof(object))
        {
            writer.WriteStartObject();
            writer.WriteEndObject();
        }
        else
        {
            // Serializing as the concrete runtime type selects that type's own converter rather
            // than this one.
            JsonSerializer.Serialize(writer, value, type, options);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Turns untagged JSON into plain CLR values. Objects become ordinal-keyed dictionaries, and
    /// duplicate property names make ToDictionary throw. Arrays become lists. Numbers take the
    /// first fitting type of int, long, decimal or double: 7 gives int, 3000000000 gives long and
    /// 1.5 gives decimal. Nested nulls are kept; only a null at the top level is rejected by Read.
    /// </summary>
    private static object? ReadValue(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Object => value.EnumerateObject()
                .ToDictionary(property => property.Name, property => ReadValue(property.Value), StringComparer.Ordinal),
            JsonValueKind.Array => value.EnumerateArray().Select(ReadValue).ToList(),
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number when value.TryGetInt32(out var intValue) => intValue,
            JsonValueKind.Number when value.TryGetInt64(out var longValue) => longValue,
            JsonValueKind.Number when value.TryGetDecimal(out var decimalValue) => decimalValue,
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => throw new JsonException($"Unsupported session item value kind '{value.ValueKind}'.")
        };
    }
}
