namespace OpenTap.Ai.Models;

/// <summary>
/// MIME types for <see cref="FileMediaType"/>.
/// </summary>
public static class FileMediaTypes
{
    /// <summary>
    /// MIME type for a file of the given media type.
    /// </summary>
    public static string ToMimeType(this FileMediaType mediaType) => mediaType switch
    {
        FileMediaType.Pdf => "application/pdf",
        _ => throw new NotSupportedException($"Unsupported file media type '{mediaType}'."),
    };
}
