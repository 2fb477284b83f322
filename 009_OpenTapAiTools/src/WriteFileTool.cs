/*
 * Writes the given content to a path resolved against the session's working directory, creating
 * missing folders first. Writes outside that directory need approval.
 */
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Tools;

/// <summary>
/// Write content to a file, creating it and its folders when missing and replacing it when present.
/// </summary>
[Display("write", "Write content to a file. Creates the file and its folders if needed and replaces an existing file.")]
[ContextFree]
public class WriteFileTool : ITextTool
{
    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Write;
    public bool AdvertiseAlways => true;

    public bool RequiresApproval(ToolCallContext context) => !FilePaths.IsWithin(Path, context.IterationContext.Session.WorkingDirectory);

    public ToolPermissionRequest GetApprovalRequest(ToolCallContext context) => FilePermission.ForWrite(Path, context);

    [Display("path", "Path to the file to write")]
    public string Path { get; set; } = "";

    [Display("content", "The full content to write")]
    public string Content { get; set; } = "";

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(Path))
            return "Error: 'path' is required and must be a string";

        var fullPath = System.IO.Path.GetFullPath(Path, context.IterationContext.Session.WorkingDirectory);
        // WriteAllTextAsync fails when the folder is missing, so the folder chain is created
        // first; folders that already exist are left as they are.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath)!);
        // A null Content writes an empty file and reports 0 characters. The reported count is
        // UTF-16 characters, not bytes.
        await File.WriteAllTextAsync(fullPath, Content ?? "", ct);
        return $"Successfully wrote {Content?.Length ?? 0} characters to {fullPath}";
    }
}
