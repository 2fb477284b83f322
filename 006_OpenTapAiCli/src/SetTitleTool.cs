/*
 * Lets the model name the current conversation by storing a validated title on the CLI session
 * state. The tool runs without approval and is offered only while a CliSessionState is registered
 * in the session items.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli;

[Display("set_title", "Set the current conversation's title, shown in the session list. Call this during the first turn of a new conversation, once the user's goal is clear. Call it again later only if the subject of the conversation changes.", Order: -10_000)]
public sealed class SetTitleTool : ITextTool
{
    [Display("title", "A concise 3–8 word title describing the user's request. No quotes, trailing punctuation, or markdown. Must be a single line of at most 80 characters.")]
    public string Title { get; set; } = "";

    public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.Default;
    public bool AdvertiseAlways => true;
    public bool RequiresApproval(ToolCallContext context) => false;
    public bool IsAvailable(IterationContext context) => context.Session.Items.TryGetValue("OpenTap.Ai.Cli.Session", out var v) && v is CliSessionState;

    public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!(context.IterationContext.Session.Items.TryGetValue("OpenTap.Ai.Cli.Session", out var value) && value is CliSessionState session))
            return Task.FromResult("Error: Setting a title is available only in an interactive CLI session.");

        var title = Title?.Trim() ?? "";
        // The title is trimmed first, and a null title becomes empty. U+2028 and U+2029 (the line
        // and paragraph separators) are not caught by char.IsControl, so they are checked
        // separately to keep the title on one line. The 80-character limit counts UTF-16 chars,
        // not display columns.
        if (title.Length == 0 || title.Length > 80 || title.Any(char.IsControl) || title.Contains('\u2028') || title.Contains('\u2029'))
            return Task.FromResult("Error: 'title' must be a non-empty single line of at most 80 characters, without control characters.");
        session.Title = title;
        return Task.FromResult("Title set to: " + title);
    }
}
