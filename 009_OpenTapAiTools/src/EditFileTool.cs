/*
 * Edits a text file on disk by exact, ordinal text replacement. Normalize rewrites raw JSON
 * arguments into the path-and-edits shape that Path and Edits expect, and it stores a message in
 * _shapeError for ExecuteAsync to return when the edits cannot be used. ExecuteAsync resolves the
 * path against the session working directory and reads the file while keeping its detected
 * encoding. By default it checks that each oldText occurs exactly once in the original content and
 * applies all edits together. With ReplaceAll it replaces every occurrence, one edit after
 * another.
 */
#nullable enable
#pragma warning disable CS1591 

using System.Text.Json;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using OpenTap.Ai.Models;
namespace OpenTap.Ai.Tools;

/// <summary>
/// Edit a file using exact text replacement. Every edit's oldText must match a unique region of the original file. Edits are matched against the original, not incrementally.
/// </summary>
[Display("edit", "Edit a file using exact text replacement. Every edit's oldText must match a unique region of the original file. Edits are matched against the original, not incrementally.")]
[ContextFree]
public class EditFileTool : ITextTool, IRawArgumentNormalizer
{
    /// <summary>
    /// Set by Normalize when edits is present but unusable; ExecuteAsync returns it after the path
    /// check and before it touches the file.
    /// </summary>
    private string? _shapeError;

    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Write;
    public bool AdvertiseAlways => true;

    /// <summary>
    /// Approval is asked for only when the path lies outside the session working directory.
    /// </summary>
    public bool RequiresApproval(ToolCallContext context) => !FilePaths.IsWithin(Path, context.IterationContext.Session.WorkingDirectory);

    public ToolPermissionRequest? GetApprovalRequest(ToolCallContext context) => FilePermission.ForWrite(Path, context);

    [Display("path", "Path to the file to edit")]
    public string Path { get; set; } = "";

    [Display("edits", "Array of replacements, each a {oldText, newText} object: {\"path\": \"file\", \"edits\": [{\"oldText\": \"a\", \"newText\": \"b\"}]}")]
    public List<Edit> Edits { get; set; } = new();

    [Display("replaceAll", "When false (default), each edit's oldText must match a unique region and a duplicate is an error. When true, every occurrence of each oldText is replaced and the total replacement count is reported.")]
    public bool ReplaceAll { get; set; }

    /// <summary>
    /// Repair a flat edit shape ({oldText, newText}) into the required edits array, rejecting malformed input with a targeted message.
    /// </summary>
    public JsonElement Normalize(JsonElement raw)
    {
        // Arguments that are not a JSON object are passed through unchanged.
        if (raw.ValueKind != JsonValueKind.Object)
            return raw;

        var hasEdits = raw.TryGetProperty("edits", out var editsElement);
        JsonDocument? parsedEdits = null;

        // Models occasionally serialize edits as a JSON string instead of an array.
        if (hasEdits && editsElement.ValueKind == JsonValueKind.String &&
            editsElement.GetString() is { } editsText && !string.IsNullOrWhiteSpace(editsText))
        {
            try
            {
                parsedEdits = JsonDocument.Parse(editsText);
                editsElement = parsedEdits.RootElement;
            }
            catch { /* leave the string for the shape check below */ }
        }

        // Disposing a null parsedEdits is allowed, and any branch that uses its elements copies
        // them out through Rewrite before disposal.
        using (parsedEdits)
        {
            // An array already in raw needs no rewrite, but an array parsed from a string must be
            // rewritten because its elements belong to parsedEdits, which is disposed on return.
            if (hasEdits && editsElement.ValueKind == JsonValueKind.Array)
                return parsedEdits is null ? raw : Rewrite(raw, editsElement.EnumerateArray());
            // A single edit object, e.g. {"path":"f","edits":{"oldText":"a","newText":"b"}}, is
            // wrapped into a one-element array.
            if (hasEdits && editsElement.ValueKind == JsonValueKind.Object)
                return Rewrite(raw, [editsElement]);
            // Flat shape such as {"path":"f","oldText":"a","newText":"b"} with no edits key: the
            // root object itself becomes the only edit.
            if (!hasEdits && raw.TryGetProperty("oldText", out _))
                return Rewrite(raw, [raw]);

            // Reached when edits is null, a number, or a string that did not parse; the echoed
            // arguments are cut to 400 characters.
            if (hasEdits)
            {
                var received = raw.GetRawText();
                _shapeError = "Error: 'edits' was provided but is not an array of {oldText, newText} objects. " +
                              "Expected shape: {\"path\": \"file\", \"edits\": [{\"oldText\": \"...\", \"newText\": \"...\"}]}. " +
                              $"Received arguments: {Truncate(received, 400)}";
                // An empty edits array keeps the arguments bindable, so ExecuteAsync can still run
                // and return the stored shape error.
                return Rewrite(raw, []);
            }

            return raw;
        }
    }

    /// <summary>
    /// Builds a new object that holds only path and edits; each edit keeps only oldText and
    /// newText, and a non-object element becomes an empty object.
    /// </summary>
    private static JsonElement Rewrite(JsonElement source, IEnumerable<JsonElement> editElements)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            if (source.TryGetProperty("path", out var path))
            {
                writer.WritePropertyName("path");
                path.WriteTo(writer);
            }
            writer.WritePropertyName("edits");
            writer.WriteStartArray();
            foreach (var edit in editElements)
            {
                writer.WriteStartObject();
                if (edit.ValueKind == JsonValueKind.Object)
                {
                    if (edit.TryGetProperty("oldText", out var old))
                    {
                        writer.WritePropertyName("oldText");
                        old.WriteTo(writer);
                    }
                    if (edit.TryGetProperty("newText", out var nw))
                    {
                        writer.WritePropertyName("newText");
                        nw.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Rewinds the buffer so that JsonDocument parses what the writer flushed when it was
        // disposed.
        stream.Position = 0;
        using var document = JsonDocument.Parse(stream);
        // Clone detaches the element from the document, which is disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(Path))
            return "Error: 'path' is required and must be a string";
        if (_shapeError != null)
            return _shapeError;
        if (Edits == null || Edits.Count == 0)
            return "Error: 'edits' is required and must be a non-empty array of {oldText, newText} objects, " +
                   "e.g. {\"path\": \"file\", \"edits\": [{\"oldText\": \"...\", \"newText\": \"...\"}]}";

        // Relative paths resolve against the session working directory, and Path is overwritten so
        // later messages show the absolute path.
        Path = System.IO.Path.GetFullPath(Path, context.IterationContext.Session.WorkingDirectory);

        if (!File.Exists(Path))
            return $"Error: File not found: {Path}";

        var (content, encoding) = await ReadPreservingEncodingAsync(Path, ct);

        // ReplaceAll skips the uniqueness and overlap checks below.
        if (ReplaceAll)
            return await ApplyReplaceAllAsync(content, encoding, ct);

        var replacements = new List<(int start, int length, string newText, string oldText)>();
        var index = 0;
        foreach (var edit in Edits)
        {
            index++;
            if (string.IsNullOrEmpty(edit.OldText))
                return $"Error: edit #{index} is missing required property 'oldText'";

            var oldText = edit.OldText;
            var newText = edit.NewText ?? "";
            // Every search runs against the unmodified content, so an edit can never match text
            // that another edit produced.
            var pos = content.IndexOf(oldText, StringComparison.Ordinal);

            if (pos < 0)
            {
                var excerpt = oldText.Length > 80 ? oldText[..80] + "…" : oldText;
                return $"Error: oldText not found in {Path}: {excerpt}";
            }

            // Searching again from pos + 1 also catches overlapping repeats: "aa" in "aaa" is
            // found at 0 and again at 1, so it counts as a duplicate.
            if (content.IndexOf(oldText, pos + 1, StringComparison.Ordinal) >= 0)
            {
                var excerpt = oldText.Length > 80 ? oldText[..80] + "…" : oldText;
                return $"Error: oldText appears multiple times in {Path}: {excerpt}";
            }

            replacements.Add((pos, oldText.Length, newText, oldText));
        }

        // After sorting by start, edits overlap when one begins before the previous one ends:
        // starts (2, length 5) and 4 clash because 4 < 7, while a start of 7 is accepted.
        replacements.Sort((a, b) => a.start.CompareTo(b.start));
        for (var i = 1; i < replacements.Count; i++)
        {
            var prev = replacements[i - 1];
            var curr = replacements[i];
            if (curr.start < prev.start + prev.length)
                return $"Error: Overlapping edits in {Path}";
        }

        // Applying edits from the highest start downward keeps the offsets of earlier edits valid,
        // because changing text only shifts what follows it.
        for (var i = replacements.Count - 1; i >= 0; i--)
        {
            var (start, length, newText, _) = replacements[i];
            content = content.AsSpan(0, start).ToString()
                      + newText
                      + content.AsSpan(start + length).ToString();
        }

        await File.WriteAllTextAsync(Path, content, encoding, ct);
        return $"Successfully edited {Path} ({replacements.Count} edit(s) applied)";
    }

    /// <summary>
    /// Each edit runs on the output of the previous one, so a later oldText can match text that an
    /// earlier newText inserted.
    /// </summary>
    private async Task<string> ApplyReplaceAllAsync(string content, Encoding encoding, CancellationToken ct)
    {
        var totalReplacements = 0;
        var index = 0;
        foreach (var edit in Edits)
        {
            index++;
            if (string.IsNullOrEmpty(edit.OldText))
                return $"Error: edit #{index} is missing required property 'oldText'";

            var oldText = edit.OldText;
            var newText = edit.NewText ?? "";
            // CountOccurrences and Replace both scan left to right without overlap, so the
            // reported count matches what Replace changes: "aa" in "aaa" counts once.
            var count = CountOccurrences(content, oldText);

            // Any oldText with no match ends the call before the file is written, so none of this
            // call's edits are saved.
            if (count == 0)
            {
                var excerpt = oldText.Length > 80 ? oldText[..80] + "…" : oldText;
                return $"Error: oldText not found in {Path}: {excerpt}";
            }

            content = content.Replace(oldText, newText, StringComparison.Ordinal);
            totalReplacements += count;
        }

        await File.WriteAllTextAsync(Path, content, encoding, ct);
        return $"Successfully edited {Path} ({totalReplacements} replacement(s) applied across {Edits.Count} edit(s))";
    }

    static async Task<(string Content, Encoding Encoding)> ReadPreservingEncodingAsync(string path, CancellationToken ct)
    {
        // A file without a byte order mark is read as UTF-8 and written back without one; when a
        // mark is present, the reader switches to the encoding that the mark indicates.
        using var reader = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        var content = await reader.ReadToEndAsync(ct);
        // CurrentEncoding reflects byte-order-mark detection only after data has been read, so it
        // is taken after ReadToEndAsync.
        return (content, reader.CurrentEncoding);
    }

    static int CountOccurrences(string haystack, string needle)
    {
        // An empty needle returns 0; otherwise IndexOf would match at pos every time, pos would
        // never advance, and the loop would not end.
        if (string.IsNullOrEmpty(needle)) return 0;
        int count = 0, pos = 0;
        while ((pos = haystack.IndexOf(needle, pos, StringComparison.Ordinal)) >= 0)
        {
            count++;
            pos += needle.Length;
        }

        return count;
    }

    /// <summary>
    /// The ellipsis is appended only when characters were cut off.
    /// </summary>
    static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    public class Edit
    {
        [Display("oldText", "Exact text to find (must be unique in file)")]
        public string OldText { get; set; } = "";

        [Display("newText", "Replacement text")]
        public string NewText { get; set; } = "";
    }
}
