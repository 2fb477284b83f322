/*
 * Runs the REPL view against a fake terminal. Each test feeds raw key sequences to the view's Tui
 * and then checks the submitted text, the chosen approval or the frames written out.
 */
using System.Text;
using OpenTap.Ai.Cli.Completion;
using OpenTap.Ai.Cli.Tui;
using OpenTap.Ai.Cli.Tui.Components;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli.Tests;

/// <summary>The REPL's view over a terminal the test writes keys into and reads frames from.</summary>
public class ReplJobTests
{
    /// <summary>
    /// A fixed 100 by 30 terminal that only records output. Resized drops its handlers, so the size
    /// never changes, and reads and writes lock the same builder.
    /// </summary>
    sealed class FakeTerminal : ITerminal
    {
        readonly StringBuilder output = new();
        public int Columns => 100;
        public int Rows => 30;
        public string Output { get { lock (output) return output.ToString(); } }
        public void Write(string data) { lock (output) output.Append(data); }
        public event Action? Resized { add { } remove { } }
    }

    [Fact]
    public void TypedPromptIsSubmittedAndTheAnswerRenders()
    {
        var terminal = new FakeTerminal();
        using var view = new ReplView(null!, Path.GetTempPath(), terminal, () => false);
        EditorSubmit? submitted = null;
        view.Submitted += s => submitted = s;

        view.Tui.HandleInput("hello");
        view.Tui.HandleInput("\r");
        view.AddMarkdown("**answer** text");
        view.Render();

        Assert.Equal(KeyAction.Submit, submitted!.Action);
        Assert.Equal("hello", submitted.Text);
        // The output is searched only after its ANSI escape codes are stripped.
        Assert.Contains("answer", TextMeasure.StripAnsi(terminal.Output));
    }

    [Fact]
    public void ApprovalPickerRingsAndReturnsTheChosenApproval()
    {
        var terminal = new FakeTerminal();
        using var view = new ReplView(null!, Path.GetTempPath(), terminal, () => true);
        var picker = Repl.CreatePermissionPicker(ToolPermissionRequest.ForTool("execute_bash", "bash", ToolPermissionLevel.Execute), view.Height);
        ToolApproval? chosen = null;
        picker.Selected += a => chosen = a;
        view.ShowModal(picker, requestAttention: true);

        // Three down-arrow escape sequences and Enter pick Always. Asking for attention on the
        // modal writes a bell to the terminal.
        view.Tui.HandleInput("\x1b[B\x1b[B\x1b[B");
        view.Tui.HandleInput("\r");

        Assert.Equal(ToolApproval.Always, chosen);
        Assert.Contains("\a", terminal.Output);
    }

    [Fact]
    public async Task SlashCommandIsCompletedWithTab()
    {
        using var view = new ReplView(null!, Path.GetTempPath(), new FakeTerminal(), () => false);
        using var completion = new CompletionController(view.Editor, Path.GetTempPath, CompletionProviders.Discover());
        EditorSubmit? submitted = null;
        view.Submitted += s => submitted = s;

        view.Tui.HandleInput("/mo");
        // The test waits for the pending completion before pressing Tab, so Tab has a result to
        // apply.
        await completion.Pending;
        view.Tui.HandleInput("\t");
        view.Tui.HandleInput("\r");

        // Trim allows for whitespace the completion leaves around the command.
        Assert.Equal("/model", submitted!.Text.Trim());
    }
}
