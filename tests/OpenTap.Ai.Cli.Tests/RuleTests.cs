/*
 * Checks small rules of the CLI one at a time: path completion, completion matching, a settings
 * editor document, terminal key decoding, width measuring, markdown and diff rendering, and the
 * restart handoff. Each test builds its own inputs, often in a fresh temporary directory, and
 * asserts on exact results. One exception is the settings test, which writes to the shared
 * settings directory and turns the threshold off again in a finally block.
 */
using OpenTap.Ai.Cli.Completion;
using OpenTap.Ai.Cli.Settings;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Cli.Tui.Components;
using OpenTap.Ai.Models;
using OpenTap.Ai.Providers;
using OpenTap.Ai.Sessions;
using OpenTap.Ai.Settings;

namespace OpenTap.Ai.Cli.Tests;

public class RuleTests
{
    /// <summary>
    /// Runs the path provider synchronously with the cursor at the end of the text and the given
    /// working directory; a null result means the provider offered nothing for that text.
    /// </summary>
    static CompletionCandidates? Paths(string text, string dir)
        => new PathCompletionProvider().GetCandidatesAsync(new CompletionContext(text, text.Length, dir), default).AsTask().Result;

    [Fact]
    public void PathCompletionListsExplicitPathsAndLeavesSlashWordsToCommands()
    {
        // Fresh directory holding exactly one folder and one file, so the candidate list is fully
        // known.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "src"));
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");

        // The `./` after `read` is an explicit path, so the directory is listed; the folder gets a
        // trailing slash.
        var batch = Paths("read ./", dir)!;
        Assert.Equal(["./notes.txt", "./src/"], batch.Candidates.Select(c => c.Text));
        // The replacement covers only the typed path: it starts after `read ` (5 characters) and
        // spans `./` (2 characters).
        Assert.Equal((5, 2), (batch.ReplacementStart, batch.ReplacementLength));
        // A bare slash word is left to command completion, and a plain word such as `notes` with
        // no path prefix is not completed either.
        Assert.Null(Paths("/mo", dir));
        Assert.Null(Paths("read notes", dir));
        // An absolute path still completes when the working directory is the root.
        Assert.NotNull(Paths(dir + "/s", "/"));
    }

    [Fact]
    public void CompletionMatchRanksPrefixBeforeFuzzyAndOffersNothingForACompleteWord()
    {
        // The batch replaces characters 0 to 3 of the line, the span of a three-character command
        // prefix.
        var batch = new CompletionCandidates(0, 3, [new("/settings"), new("/sessions"), new("/model")]);
        // Both `/se…` commands match by prefix; `/model` is left out, and the result is sorted
        // because its order is not what is being checked.
        Assert.Equal(["/sessions", "/settings"], CompletionProviders.Match(new("/se", 3, ""), batch).Select(c => c.Text).Order());
        // Nothing starts with `/ml`, but its letters occur in order in `/model`, so only that
        // fuzzy match is offered.
        Assert.Equal(["/model"], CompletionProviders.Match(new("/ml", 3, ""), batch).Select(c => c.Text));
        // When the typed word already equals a candidate over the whole six-character replacement,
        // nothing is offered.
        Assert.Empty(CompletionProviders.Match(new("/model", 6, ""), batch with { ReplacementLength = 6 }));
    }

    [Fact]
    public void SettingsDocumentRejectsAValueItsRulesRefuseAndSavesAValidOne()
    {
        // Opens an editable document over the AiSettings type; rows are looked up by display name,
        // and a nested value by `Parent.Child`.
        var document = AnnotatedSettingsUiModel.Open(new AnnotatedSettingsGroup(TypeData.FromType(typeof(AiSettings))));
        try
        {
            // The threshold is an enabled/value pair, so it is switched on before its value row is
            // edited; a null return means the change was accepted.
            Assert.Null(document.SetValue(document.FindRow("Auto Compaction Threshold"), "True"));
            // 150 falls outside the setting's range rule, so the refusal message is returned
            // instead of null.
            Assert.Contains("between 1 and 100", document.SetValue(document.FindRow("Auto Compaction Threshold.Value"), "150"));
            Assert.Null(document.SetValue(document.FindRow("Auto Compaction Threshold.Value"), "55"));
            // An accepted value is saved at once, so it shows up in the settings file on disk.
            Assert.Contains("55", File.ReadAllText(Path.Combine(ComponentSettings.SettingsDirectory, "AiSettings.xml")));
        }
        finally { document.SetValue(document.FindRow("Auto Compaction Threshold"), "False"); }
    }

    [Fact]
    public void KeysSplitAcrossReadsDecodeAsOneKeyAndPastesStayWhole()
    {
        var forwarded = new List<string>();
        var decoder = new TerminalInputDecoder(forwarded.Add);
        // Feeds one character at a time, as if each read from the terminal returned a single byte.
        foreach (var c in "\x1b[1;5D\x1b[200~a\rb\x1b[201~") decoder.HandleRaw(c);

        // Ctrl+Left comes out as one whole sequence, and the bracketed paste, with its carriage
        // return, comes out as one unit instead of separate keys.
        Assert.Equal(["\x1b[1;5D", "\x1b[200~a\rb\x1b[201~"], forwarded);
        var key = AnsiInput.Read(forwarded[0], 0, out _);
        Assert.Equal((AnsiInput.Key.Left, true), (key.Key, key.Ctrl));
        // Encoding a Ctrl+Left console key gives back the same sequence that was decoded above.
        Assert.Equal("\x1b[1;5D", KeyDecoder.Encode(new ConsoleKeyInfo('\0', ConsoleKey.LeftArrow, false, false, true)));
    }

    [Fact]
    public void TextMeasureCountsWideCharactersAndTruncatesWithoutSplittingThem()
    {
        // Escape codes have no width, `a` counts 1 and each wide character counts 2: 1 + 2 + 2 =
        // 5.
        Assert.Equal(5, TextMeasure.VisibleWidth("\x1b[1ma中文\x1b[0m"));
        // At width 4, `a中` uses 3 columns and `文` would make 5. It is dropped whole, a space pads
        // the line to 4, and a reset code is appended.
        Assert.Equal("\x1b[1ma中 \x1b[0m", TextMeasure.TruncateToWidth("\x1b[1ma中文", 4));
        // Strict mode adds no padding, so the result stays at 3 columns.
        Assert.Equal("a中", TextMeasure.TruncateToWidth("a中文", 4, strict: true));
        // Fitting pads a short string with spaces up to the exact width.
        Assert.Equal("ab  ", TextMeasure.FitToWidth("ab", 4));
    }

    [Fact]
    public void MarkdownRendersListsTablesAndCodeAndDiffShowsChangedLines()
    {
        // Renders a list, a table and a fenced code block at width 40, then strips styling so the
        // plain text can be asserted.
        var lines = Markdown.RenderToLines("- one\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n```\ncode()\n```", 40).Select(TextMeasure.StripAnsi).ToList();
        Assert.Contains(lines, l => l.StartsWith("• one"));
        Assert.Contains(lines, l => l.Contains("│ 1") && l.Contains("│ 2"));
        Assert.Contains(lines, l => l.Contains("code()"));

        // Single-column diff of a three-line text where only the middle line changed.
        var diff = DiffRenderer.RenderBody("a\nb\nc\n", "a\nB\nc\n", 30, 30, twoColumn: false);
        var text = string.Join("\n", diff.Old.Concat(diff.New).Select(TextMeasure.StripAnsi));
        // The old and new columns together read as unchanged lines with two spaces, the removed
        // line with `- ` and the added line with `+ `.
        Assert.Equal("  a\n- b\n+ B\n  c", text);
    }

    [Fact]
    public void RestartHandoffRestoresTheCheckpointOnceWithTheToolResult()
    {
        // Sessions are saved into a fresh temporary directory so the restore sees only the two
        // states saved below.
        var store = new FileSessionStore(Directory.CreateTempSubdirectory().FullName);
        var token = Guid.NewGuid().ToString("N");
        var request = new RestartRequest { CallIds = ["c1"], Token = token, SessionId = "s1", WorkingDirectory = "/w" };
        var state = new SessionState
        {
            Id = "s1", Provider = "Custom", Model = "m", WorkingDirectory = "/w",
            Messages = [new Message(MessageRole.Assistant, [new ContentBlock.ToolUse("c1", "restart", "{}")]),
                Message.ToolResults([new ContentBlock.ToolResult("c1", [new ContentBlock.Text("Restarting")])])],
            ContextItems = new Dictionary<string, object> { [RestartRequest.Key] = request },
        };
        // The checkpoint id combines the request token with the session id `s1`.
        var checkpoint = $"restart-{token}-s1";
        store.Save(state);
        // The checkpoint copy has a blank working directory. The `/w` asserted below therefore
        // does not come from the checkpoint's own field.
        store.Save(state with { Id = checkpoint, WorkingDirectory = "" });

        var restored = RestartHandoff.Restore(store, checkpoint, "s1");

        Assert.Equal("/w", restored.WorkingDirectory);
        // Restoring removes the pending restart request from the context items.
        Assert.False(restored.ContextItems.ContainsKey(RestartRequest.Key));
        // The last message's tool result now carries the restart notice in place of the earlier
        // `Restarting` text.
        Assert.Equal("Process restarted. Installed plugins have been reloaded.",
            ((ContentBlock.Text)((ContentBlock.ToolResult)restored.Messages[^1].Content[0]).Content[0]).Value);
        // Restoring the same checkpoint a second time throws, so a handoff can be applied only
        // once.
        Assert.Throws<InvalidOperationException>(() => RestartHandoff.Restore(store, checkpoint, "s1"));
    }
}
