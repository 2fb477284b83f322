namespace OpenTap.Ai.Models;

/// <summary>Base record for ContentBlock.</summary>
public abstract record ContentBlock
{
    /// <summary>Enumerates all file attachments, including files contained in tool results.</summary>
    public static IEnumerable<File> EnumerateFiles(IEnumerable<ContentBlock> content) => content.SelectMany(block => block switch
    {
        File file => [file],
        ToolResult result => EnumerateFiles(result.Content),
        _ => Enumerable.Empty<File>(),
    });

    /// <summary>A plain-text content block.</summary>
    public record Text(string Value) : ContentBlock;

    /// <summary>A thinking/reasoning content block (extended thinking).</summary>
    public record Reasoning(string Value) : ContentBlock;

    /// <summary>
    /// An image attachment sent to the model as part of a message.
    /// <para/>
    /// <see cref="MediaType"/> is the fully-qualified MIME type, e.g. <c>image/png</c>, <c>image/jpeg</c>,
    /// <c>image/gif</c> or <c>image/webp</c>.
    /// <para/>
    /// <see cref="Base64Data"/> is the raw image bytes, base64-encoded (no <c>data:</c> prefix).
    /// </summary>
    public record Image(string MediaType, string Base64Data) : ContentBlock
    {
        /// <summary>
        /// The media types that are accepted natively by the OpenAI Responses API. Use this to
        /// guard against sending something that would be rejected server-side.
        /// </summary>
        public static readonly IReadOnlyList<string> SupportedMediaTypes =
        [
            "image/png",
            "image/jpeg",
            "image/gif",
            "image/webp",
        ];

        /// <summary>True when <see cref="MediaType"/> is one of <see cref="SupportedMediaTypes"/>.</summary>
        public bool IsSupportedMediaType => SupportedMediaTypes.Contains(MediaType, StringComparer.OrdinalIgnoreCase);

        /// <summary>Builds a <c>data:</c> URL suitable for the OpenAI <c>image_url</c> field.</summary>
        public string ToDataUrl() => $"data:{MediaType};base64,{Base64Data}";
    }
    /// <summary>A file attachment sent to the model as part of a message.</summary>
    public record File(string FileName, FileMediaType MediaType, string Base64Data) : ContentBlock
    {
        /// <summary>Builds a <c>data:</c> URL suitable for file input fields when supported.</summary>
        public string ToDataUrl() => $"data:{FileMediaTypes.ToMimeType(MediaType)};base64,{Base64Data}";
    }

    /// <summary>A tool invocation requested by the model.</summary>
    public record ToolUse(string Id, string Name, string ArgumentsJson) : ContentBlock
    {
        /// <summary>
        /// The primary-constructor parameter is normalized once here; without this initializer a
        /// positional construction would store the raw name, because the property below only
        /// normalizes through its init accessor.
        /// </summary>
        private string name = ToolName.Normalize(Name);

        /// <summary>Provider-facing tool name. New names are normalized when assigned.</summary>
        public string Name
        {
            get => name;
            // Normalizes on object initializers and on with-expressions, so a copy made with a new
            // Name keeps the same rule as construction.
            init => name = ToolName.Normalize(value);
        }
    }
    /// <summary>A tool result returned to the model.</summary>
    public record ToolResult : ContentBlock
    {
        public ToolResult(string toolUseId, IReadOnlyList<ContentBlock> content, bool isError = false)
        {
            // A null list would later fail inside EnumerateFiles, which recurses into Content;
            // rejecting it here keeps every ToolResult enumerable. ToolUseId is not checked and
            // may be null.
            ArgumentNullException.ThrowIfNull(content);
            ToolUseId = toolUseId;
            Content = content;
            IsError = isError;
        }

        /// <summary>
        /// These are get-only, so a with-expression cannot change them; a different result needs a
        /// new instance through the constructor.
        /// </summary>
        public string ToolUseId
        {
            get;
        }

        public IReadOnlyList<ContentBlock> Content
        {
            get;
        }

        public bool IsError
        {
            get;
        }
    }
}
