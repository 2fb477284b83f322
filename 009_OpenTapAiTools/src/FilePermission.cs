/*
 * Builds the approval request for reading or writing a file by matching it against stored answers,
 * whose keys are a kind prefix plus a folder. The target is resolved against the session working
 * directory and reduced to its folder. Each folder from there up to the root is then checked in
 * turn, so the nearest folder holding a relevant answer decides the key and scope of the request.
 * When no folder has one, a new key for the target's own folder is proposed.
 */
using OpenTap.Ai.Models;
using OpenTap.Ai.Sessions;

namespace OpenTap.Ai.Tools;

internal static class FilePermission
{
    // The same directory answer can authorize access to every file the directory contains.
    private const string ReadKind = "file_read: ";
    private const string WriteKind = "file_write: ";

    internal static ToolPermissionRequest ForWrite(string path, ToolCallContext context)
    {
        var target = FullPath(path, context.IterationContext.Session.WorkingDirectory);
        var startedFolder = DirectoryOf(target);
        // In the write walk, an allowed read answer or any write answer at a folder ends the
        // search, while a denied read answer is passed over.
        foreach (var folder in FromHereUp(startedFolder))
        {
            var readAnswer = AnswerAbout(context, ReadKind, folder);
            if (readAnswer is { Permission: ToolPermissionState.Allowed })
                return ForFile(readAnswer.Key, context.ToolName, ToolPermissionLevel.Read, target, folder);

            // A directory write answer covers descendants, but the closest one belongs to this file.
            var writeAnswer = AnswerAbout(context, WriteKind, folder);
            if (writeAnswer is not null)
                return ForFile(writeAnswer.Key, context.ToolName, ToolPermissionLevel.Write, target, folder);
        }

        return ForFile(WriteKind + startedFolder, context.ToolName, ToolPermissionLevel.Write, target, startedFolder);
    }

    internal static ToolPermissionRequest ForRead(string path, ToolCallContext context)
    {
        var target = FullPath(path, context.IterationContext.Session.WorkingDirectory);
        var startedFolder = DirectoryOf(target);
        foreach (var folder in FromHereUp(startedFolder))
        {
            // In the read walk, any read answer ends the search, but a write answer ends it only
            // when denied, so a denied write answer on a folder is also reported for reads beneath
            // it.
            var readAnswer = AnswerAbout(context, ReadKind, folder);
            if (readAnswer is not null)
                return ForFile(readAnswer.Key, context.ToolName, ToolPermissionLevel.Read, target, folder);

            var writeAnswer = AnswerAbout(context, WriteKind, folder);
            if (writeAnswer is { Permission: ToolPermissionState.Denied })
                return ForFile(writeAnswer.Key, context.ToolName, ToolPermissionLevel.Write, target, folder);
        }

        return ForFile(ReadKind + startedFolder, context.ToolName, ToolPermissionLevel.Read, target, startedFolder);
    }

    private static ToolPermissionRequest ForFile(string key, string toolName, ToolPermissionLevel permissionLevel, string target, string scope)
    {
        var operation = permissionLevel == ToolPermissionLevel.Write ? "write to" : "read";
        return new ToolPermissionRequest(key, $"Allow tool '{toolName}' to {operation}:\n{target}\n\nPermission scope: {scope} and its contents.");
    }

    private static ToolPermission? AnswerAbout(ToolCallContext context, string kind, string folder)
    {
        ToolPermission? denial = null;
        foreach (var answer in context.Permissions)
        {
            // The kind prefix must match exactly, and the rest is compared as a folder, so
            // 'file_read: /a/' and 'file_read: /a' name the same folder.
            if (!answer.Key.StartsWith(kind, StringComparison.Ordinal) || !FilePaths.SameFolder(answer.Key[kind.Length..], folder))
                continue;

            // An allowed answer wins at once, even after an earlier denial for the same folder.
            // Otherwise the first non-allowed match is returned, or null when nothing matches.
            if (answer.Permission == ToolPermissionState.Allowed)
                return answer;
            denial ??= answer;
        }

        return denial;
    }

    private static IEnumerable<string> FromHereUp(string directory)
    {
        var current = directory;
        // Yields the folder and then each ancestor, for example /a/b, /a, /. GetDirectoryName
        // gives null past the root, which ends the loop, and the equality check stops any path
        // that is its own parent.
        while (!string.IsNullOrEmpty(current))
        {
            yield return current;
            var parent = Path.GetDirectoryName(current);
            if (string.Equals(parent, current, StringComparison.Ordinal))
                yield break;
            current = parent!;
        }
    }

    private static string FullPath(string path, string workingDirectory) => FilePaths.Folder(Path.GetFullPath(path, workingDirectory));

    private static string DirectoryOf(string fullPath)
        => Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath) is { Length: > 0 } parent ? parent : fullPath;
}
