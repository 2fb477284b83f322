using OpenTap.Ai;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace AIPanel
{
    /// <summary>
    /// A chat row: either a user prompt or the agent's reply. The reply's output streams in by
    /// appending to <see cref="Parts"/>, starting a new <see cref="AIPanel.TextPart"/> after each
    /// run of tool calls — so a reply is laid out in the same order the agent produced it, with
    /// reasoning (see <see cref="AIPanel.ReasoningPart"/>) shown on its own.
    /// </summary>
    public class ChatMessage : INotifyPropertyChanged
    {
        string _text;

        /// <summary>
        /// Records of the files attached to this message — a name, plus a preview for an image —
        /// so the user can see what went with the prompt, not just the typed text.
        /// </summary>
        public ObservableCollection<MessageAttachment> Attachments { get; } = new ObservableCollection<MessageAttachment>();

        /// <summary>How this message's reply is laid out; text and tool call parts alternate.</summary>
        public ObservableCollection<MessagePart> Parts { get; } = new ObservableCollection<MessagePart>();

        /// <summary>Every tool call this message's agent made, in order — the flat list <see cref="Parts"/> splits into runs of calls between its text.</summary>
        public ObservableCollection<ToolCallViewModel> ToolCalls { get; } = new ObservableCollection<ToolCallViewModel>();

        private System.Nullable<System.TimeSpan> _duration;
        private int _inputTokens;
        private int _outputTokens;
        private RelayCommand _signInAgainCommand;
        private bool _allToolCallsShown;

        readonly StringBuilder _textBuilder = new StringBuilder();

        public ChatMessage(ChatRole role, string text = "")
        {
            Role = role;
            _text = text;
            _textBuilder.Append(text);
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// The button a login-failure message offers for signing in again without leaving the
        /// conversation. Hung on the message, so only that message's button lights up.
        /// </summary>
        public RelayCommand SignInAgainCommand
        {
            get { return _signInAgainCommand; }
            set
            {
                if (ReferenceEquals(_signInAgainCommand, value)) return;
                _signInAgainCommand = value;
                OnPropertyChanged(nameof(SignInAgainCommand));
                OnPropertyChanged(nameof(CanSignInAgain));
            }
        }

        /// <summary>Whether the inline note offers a sign-in button.</summary>
        public bool CanSignInAgain => SignInAgainCommand != null;

        /// <summary>A short note about why this reply failed, or null for a normal one — rendered as a warning block in the bubble.</summary>
        public string ErrorTitle { get; private set; }

        /// <summary>Why the reply failed, in terms the user can act on.</summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The unabridged detail of the failure, shown behind an expander so the common case isn't
        /// swamped. Null when there's no detail worth showing.
        /// </summary>
        public string ErrorDetails { get; private set; }

        public bool HasError => !string.IsNullOrEmpty(ErrorTitle);

        /// <summary>Marks this message as a failed reply — <paramref name="title"/> names the failure and <paramref name="message"/> says why.</summary>
        public void SetError(string title, string message, string details = null)
        {
            ErrorTitle = title;
            ErrorMessage = message;
            ErrorDetails = details;
            OnPropertyChanged(nameof(ErrorTitle));
            OnPropertyChanged(nameof(ErrorMessage));
            OnPropertyChanged(nameof(ErrorDetails));
            OnPropertyChanged(nameof(HasError));
        }

        public ChatRole Role { get; }

        /// <summary>Local time the message was created.</summary>
        public DateTime Timestamp { get; }

        /// <summary>True when the message carries files, so the UI can skip empty attachment rows.</summary>
        public bool HasAttachments => Attachments.Count > 0;

        public void AddAttachment(MessageAttachment attachment)
        {
            if (attachment == null)
                return;

            Attachments.Add(attachment);
            OnPropertyChanged(nameof(HasAttachments));
        }

        /// <summary>The directory this message's agent session ran against, handed on to each new text and reasoning part so relative file paths in them can be resolved.</summary>
        public string WorkingDirectory { get; set; }

        public string Text
        {
            get { return _text; }
            private set
            {
                if (_text == value) return;
                _text = value;
                OnPropertyChanged(nameof(Text));
            }
        }

        /// <summary>
        /// Appends a streamed fragment and publishes the accumulated <see cref="Text"/>.
        /// </summary>
        public void Append(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;
            _textBuilder.Append(delta);
            Text = _textBuilder.ToString();
        }

        /// <summary>True once the reply has anything to show — parts (text or a tool call) or an error.</summary>
        public bool HasContent => Parts.Count > 0 || HasError;

        /// <summary>Appends a streamed text fragment to the open text part, starting a new one when the last part isn't text.</summary>
        public void AppendText(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;

            // Any non-text last part, such as reasoning, a tool-call block, answers or a
            // truncation, starts a new text part so output stays in the order it was produced.
            if (Parts.Count == 0 || !(Parts[Parts.Count - 1] is TextPart text))
            {
                // Text arriving means thinking and the preceding run of calls are over, so both
                // collapse before the new part appears.
                CollapseReasoningBlocks();
                CollapseToolCalls();
                text = new TextPart { WorkingDirectory = WorkingDirectory };
                Parts.Add(text);
            }

            text.Append(delta);
        }

        /// <summary>
        /// Appends a streamed reasoning fragment to the open <see cref="AIPanel.ReasoningPart"/>,
        /// starting a new one when the last part isn't reasoning.
        /// </summary>
        public void AppendReasoning(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;

            // Unlike AppendText, this neither collapses anything nor starts a part when reasoning
            // is already last, so consecutive fragments join one block.
            if (Parts.Count == 0 || !(Parts[Parts.Count - 1] is ReasoningPart reasoning))
            {
                reasoning = new ReasoningPart { WorkingDirectory = WorkingDirectory };
                Parts.Add(reasoning);
            }

            reasoning.Append(delta);
        }

        /// <summary>Adds a tool call to the open tool-call block, or starts a new block when the last part isn't one. When the block shows only its last call, the message's tool calls are collapsed again, so a long run of calls keeps the message tight; collapsing hides calls (see <see cref="AIPanel.ToolCallPart.ShowsOnlyLastCall"/>), it doesn't drop them.</summary>
        public void AddToolCall(ToolCallViewModel toolCall)
        {
            if (toolCall == null)
                return;

            CollapseReasoningBlocks();
            // ToolCalls gets every call, even when it joins an existing block, so it stays the
            // flat, ordered list across all blocks.
            ToolCalls.Add(toolCall);
            if (Parts.Count > 0 && Parts[Parts.Count - 1] is ToolCallPart block)
            {
                block.Add(toolCall);
                // A block that shows only its last call is in the collapsed state, so the recount
                // keeps the "previous calls" count current as the block grows.
                if (block.ShowsOnlyLastCall)
                {
                    CollapseToolCalls();
                }

                return;
            }

            // A call starting a new block does not re-collapse here; the collapse for that
            // boundary happened when text began.
            Parts.Add(new ToolCallPart(toolCall));
        }

        /// <summary>Adds a compact review record after an internal question tool returns.</summary>
        public void AddQuestionAnswers(string toolId, string toolName, string output, bool isError)
        {
            var answers = QuestionAnswerPart.FromToolResult(toolName, output, isError);
            if (answers == null)
                return;

            // The answers go right after the block holding the matching call id; with no match
            // they are silently dropped.
            for (var i = 0; i < Parts.Count; i++)
            {
                if (Parts[i] is ToolCallPart block && block.ToolCalls.Any(call => call.Id == toolId))
                {
                    Parts.Insert(i + 1, answers);
                    return;
                }
            }
        }

        /// <summary>Asks every reasoning block to collapse automatically — called as soon as the reply moves on from thinking (text or a tool call).</summary>
        public void CollapseReasoningBlocks()
        {
            foreach (var part in Parts)
            {
                if (part is ReasoningPart reasoning)
                    reasoning.CollapseAutomatically();
            }
        }

        /// <summary>True when "Show previous calls" has taken effect and every tool call in this message is on screen.</summary>
        public bool AllToolCallsShown => _allToolCallsShown;

        /// <summary>
        /// Shows every tool call in this message — every <see cref="AIPanel.ToolCallPart"/> full, not
        /// just its last call — and turns the shared "Show previous calls" action into "Collapse
        /// previous calls".
        /// </summary>
        public void RevealAllToolCalls()
        {
            ShowAllToolCalls();
        }

        /// <summary>
        /// Collapses the message's tool calls down to the newest block, which carries the shared
        /// disclosure with the count of the other calls (see
        /// <see cref="AIPanel.ToolCallPart.SetCallVisibility"/>). A no-op when there's at most one
        /// tool call across every part.
        /// </summary>
        public void CollapseToolCalls()
        {
            _allToolCallsShown = false;

            // Despite the name, this counts calls, not runs: e.g. blocks of 2 and 3 calls give 5,
            // so the newest block offers 4 hidden ones.
            var distinctRuns = 0;
            ToolCallPart latest = null;
            foreach (var part in Parts)
            {
                if (part is ToolCallPart block)
                {
                    distinctRuns += block.ToolCalls.Count;
                    latest = block;
                }
            }

            // With zero or one call there is nothing to hide, and the blocks keep whatever
            // visibility they had, though the flag is still cleared.
            if (distinctRuns <= 1)
                return;

            foreach (var part in Parts)
            {
                // Only the latest block stays visible, shows only its last call, and carries the
                // count and the expand action; every other block is hidden entirely.
                if (part is ToolCallPart block)
                    block.SetCallVisibility(
                        ReferenceEquals(block, latest),
                        ReferenceEquals(block, latest),
                        ReferenceEquals(block, latest) ? distinctRuns - 1 : 0,
                        ReferenceEquals(block, latest) ? (Action)ShowAllToolCalls : null);
            }
        }

        /// <summary>Shows every tool call in full; the shared disclosure becomes the "Collapse previous" action.</summary>
        void ShowAllToolCalls()
        {
            _allToolCallsShown = true;

            var totalCalls = 0;
            ToolCallPart carrier = null;
            foreach (var part in Parts)
            {
                if (part is ToolCallPart block)
                {
                    totalCalls += block.ToolCalls.Count;
                    carrier = block;
                }
            }

            // Every block is shown in full; the last block still carries the total minus one and
            // now the collapse action, so the toggle stays in one place.
            foreach (var part in Parts)
            {
                if (part is ToolCallPart block)
                    block.SetCallVisibility(
                        true,
                        false,
                        ReferenceEquals(block, carrier) ? totalCalls - 1 : 0,
                        ReferenceEquals(block, carrier) ? (Action)CollapseToolCalls : null);
            }
        }

        /// <summary>Marks that the turn was cut short and a follow-up turn is available — the <see cref="AIPanel.TruncationPart"/> carries the "Continue" action itself.</summary>
        public void AddTruncation(Action continueAction)
        {
            Parts.Add(new TruncationPart(continueAction));
        }

        /// <summary>How long this reply's turn took — null until <see cref="SetTurnStats"/> sets it.</summary>
        public System.Nullable<System.TimeSpan> Duration => _duration;

        /// <summary>Input tokens recorded for this reply's turn by <see cref="SetTurnStats"/>.</summary>
        public int InputTokens => _inputTokens;

        /// <summary>Output tokens recorded for this reply's turn — see <see cref="AIPanel.ChatMessage.InputTokens"/>.</summary>
        public int OutputTokens => _outputTokens;

        /// <summary>Prompt-cache read tokens, when the provider reported them.</summary>
        public System.Nullable<int> CachedInputTokens { get; private set; }

        /// <summary>Accumulated token counts for the whole turn; when set, <see cref="StatsText"/> prefers them over <see cref="InputTokens"/> and <see cref="OutputTokens"/>. Null until the first usage update.</summary>
        public TokenUsageTotals UsageTotals { get; private set; }

        /// <summary>
        /// Records a running read of this reply's turn's token usage, so
        /// <see cref="AIPanel.ChatMessage.StatsText"/> reflects tokens so far instead of staying blank
        /// until the whole turn completes.
        /// </summary>
        public void SetUsageTotals(TokenUsageTotals totals)
        {
            UsageTotals = totals;
            OnPropertyChanged(nameof(UsageTotals));
            OnPropertyChanged(nameof(StatsText));
            OnPropertyChanged(nameof(HasStats));
        }

        /// <summary>Records this reply's turn stats — see <see cref="AIPanel.ChatMessage.Duration"/>, <see cref="AIPanel.ChatMessage.InputTokens"/> and <see cref="AIPanel.ChatMessage.OutputTokens"/>. Negative values are clamped to zero.</summary>
        public void SetTurnStats(System.Nullable<System.TimeSpan> duration, int inputTokens, int outputTokens, System.Nullable<int> cachedInputTokens = null)
        {
            // Clamping keeps the stats footer from showing a negative time or count; a null
            // duration stays null so the time piece is omitted.
            _duration = duration.HasValue && duration.Value < System.TimeSpan.Zero ? System.TimeSpan.Zero : duration;
            _inputTokens = inputTokens < 0 ? 0 : inputTokens;
            _outputTokens = outputTokens < 0 ? 0 : outputTokens;
            CachedInputTokens = cachedInputTokens.HasValue ? System.Math.Max(0, cachedInputTokens.Value) : default(System.Nullable<int>);
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(InputTokens));
            OnPropertyChanged(nameof(OutputTokens));
            OnPropertyChanged(nameof(CachedInputTokens));
            OnPropertyChanged(nameof(StatsText));
            OnPropertyChanged(nameof(HasStats));
        }

        /// <summary>
        /// Compact "4.2s · 18k in · 210 out" summary for this reply, or "" when nothing is known yet — pieces are omitted rather than shown as zero, so a partially-known turn reads naturally.
        /// </summary>
        public string StatsText
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>(3);
                if (_duration.HasValue) parts.Add(FormatDuration(_duration.Value));

                // Running totals win over the final turn stats whenever SetUsageTotals has been
                // called, even after SetTurnStats.
                var inTokens = UsageTotals?.InputTokens ?? _inputTokens;
                var outTokens = UsageTotals?.OutputTokens ?? _outputTokens;
                if (inTokens > 0) parts.Add(FormatTokens(inTokens) + " in");
                if (outTokens > 0) parts.Add(FormatTokens(outTokens) + " out");

                return string.Join(" · ", parts);
            }
        }

        /// <summary>True when there's something worth showing in <see cref="StatsText"/> — lets the bubble template skip an empty stats footer.</summary>
        public bool HasStats => StatsText.Length > 0;

        /// <summary>`1.2s` below 10 seconds, then `13s` below a minute, then `1m 5s` — no hours.</summary>
        internal static string FormatDuration(System.TimeSpan value)
        {
            if (value < System.TimeSpan.Zero) value = System.TimeSpan.Zero;
            if (value.TotalSeconds < 10d)
                return value.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
            if (value.TotalSeconds < 60d)
                return ((int)value.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "s";
            // Minutes aren't wrapped at hours, e.g. 3725 seconds reads "62m 5s"; the format uses
            // the current culture, unlike the branches above.
            return string.Format("{0}m {1}s", (int)value.TotalMinutes, value.Seconds);
        }

        /// <summary>Plain count up to 999, `1.2k` under 10000, `18k` at and above it.</summary>
        internal static string FormatTokens(long tokens)
        {
            if (tokens < 1000L) return tokens.ToString(CultureInfo.InvariantCulture);
            var thousands = tokens / 1000d;
            // e.g. 1234 gives "1.2k" and 18400 gives "18k"; 9960 rounds to "10.0k" since the
            // branch is chosen before rounding.
            return thousands.ToString(tokens < 10000L ? "0.0" : "0", CultureInfo.InvariantCulture) + "k";
        }

        public string Author
        {
            get
            {
                switch (Role)
                {
                    case ChatRole.User:  return "You";
                    case ChatRole.Agent: return "Agent";
                    default:             return "System";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
