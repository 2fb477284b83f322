/*
 * Reads either a file, resolved against the session's working directory, or a resource URI served
 * by a provider whose scheme matches, and returns a window of its lines. Resource picks the route,
 * and RequiresApproval, GetApprovalRequest and ExecuteAsync each call it on the same Path. That
 * way approval and reading treat the path as the same kind. Resources leave approval to their
 * provider, while files need it only outside the working directory. Offset and Limit are applied
 * to the finished text, so they count lines across all joined resource contents.
 */
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Read a file's lines, or a resource by its URI through the resource provider of its scheme.
/// </summary>
[Display("read", "Read a file, optionally from a 1-based line offset and up to a line limit. Also reads resource URIs (skill://, mcp://, opentap-package://, ...), such as skill locations.")]
[ContextFree(ResourcePathArgument = "path")]
public class ReadFileTool : ITextTool
{
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Read;
    public bool AdvertiseAlways => true;

    [Display("path", "Path to the file to read, or a resource URI")]
    public string Path { get; set; } = "";

    [Display("offset", "1-based line number to start reading from")]
    public int Offset { get; set; } = 1;

    [Display("limit", "Maximum number of lines to read; 0 or less reads to the end")]
    public int Limit { get; set; }

    public bool RequiresApproval(ToolCallContext context) => Resource(context) is var (provider, uri)
        ? provider.RequiresApproval(uri, context)
        : !FilePaths.IsWithin(Path, context.IterationContext.Session.WorkingDirectory);

    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => Resource(context) is var (provider, uri)
        ? provider.GetApprovalRequest(uri, context)
        : FilePermission.ForRead(Path, context);

    /// <summary>
    /// A path that parses as an absolute URI of a scheme some provider serves is a resource; any
    /// other path, file URIs and drive letters included, is a file.
    /// </summary>
    private (IResourceProvider Provider, Uri Uri)? Resource(ToolCallContext context) =>
        Uri.TryCreate(Path, UriKind.Absolute, out var uri) && !uri.IsFile &&
        context.IterationContext.ResourceProviders.FirstOrDefault(p => string.Equals(p.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)) is { } provider
            ? (provider, uri)
            : null;

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(Path))
            return "Error: 'path' is required and must be a string";

        string text;
        if (Resource(context) is var (provider, uri))
        {
            var contents = await provider.ReadAsync(uri, context.IterationContext, ct);
            // Non-text contents are not read; each is replaced by a placeholder naming its MIME
            // type and URI. Parts are joined with newlines so the line window below spans all of
            // them.
            text = string.Join("\n", contents.Select(content => content is TextResourceContent t
                ? t.Text
                : $"[{content.MimeType} content at {content.Uri}]"));
        }
        else
        {
            // A relative Path is resolved against the session's working directory, not the
            // process's current directory.
            var fullPath = System.IO.Path.GetFullPath(Path, context.IterationContext.Session.WorkingDirectory);
            if (!File.Exists(fullPath))
                return $"Error: File not found: {fullPath}";
            text = await File.ReadAllTextAsync(fullPath, ct);
        }

        // An Offset below 1 counts as 1. For example, Offset 3 and Limit 2 on "a\nb\nc\nd\ne" give
        // "c\nd". Splitting on '\n' alone leaves a '\r' at the end of each CRLF line.
        IEnumerable<string> lines = text.Split('\n').Skip(Math.Max(Offset, 1) - 1);
        if (Limit > 0)
            lines = lines.Take(Limit);
        return string.Join("\n", lines);
    }
}
