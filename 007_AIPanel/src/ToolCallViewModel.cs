using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace AIPanel
{
    /// <summary>
    /// Builds the view state for one streamed tool call. Argument text arrives in deltas and every
    /// derived view is rebuilt from the whole accumulated payload on each delta, so partial JSON
    /// must be tolerated at every step.
    /// </summary>
    public class ToolCallViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        // Per-entry display cap. Argument summaries are single-line; the raw-argument panel can grow
        // with a whole document, so every section is capped independently of the others.
        private const int SummaryValueLimit = 160;
        /// <summary>
        /// Caps the whole one-line summary; each property value within it is cut first to
        /// SummaryValueLimit, so one long value cannot crowd out the rest.
        /// </summary>
        private const int SummaryLimit = 300;
        /// <summary>
        /// Applies separately to arguments and output: more than 100,000 characters hides that text
        /// behind HiddenContentMessage instead of cutting it.
        /// </summary>
        public const int ContentDisplayLimit = 100_000;
        private const string HiddenContentMessage = "Content hidden because it exceeds 100k characters.";

        private readonly System.Text.StringBuilder _argsBuilder = new System.Text.StringBuilder();
        private ToolCallStatus _status;
        private string _arguments = string.Empty;
        private string _argumentsSummary = string.Empty;
        private string _argumentsDisplay = string.Empty;
        private string _output = string.Empty;
        private string _diffStats = string.Empty;
        private string _filePath = string.Empty;
        private bool _isExpanded;
        private ICommand _openFileCommand;

        /// <summary>Directory relative <c>path</c> arguments resolve against; empty if unknown.</summary>
        public string WorkingDirectory { get; set; } = string.Empty;

        /// <summary>
        /// The capped set of lines shown for an edit/write call, or empty for any other tool.
        /// A collection rather than one concatenated string so the cap never has to re-split text.
        /// </summary>
        public ObservableCollection<DiffLine> DiffLines { get; } = new ObservableCollection<DiffLine>();

        public ToolCallViewModel(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        /// <summary>The tools whose calls carry a single <c>path</c> argument this panel can act on.</summary>
        public bool IsFileTool => string.Equals(Name, "read", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(Name, "edit", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(Name, "write", StringComparison.OrdinalIgnoreCase);

        /// <summary>The absolute path of the file this call operates on, or empty when unknown.</summary>
        public string FilePath { get => _filePath; private set { if (_filePath == value) return; _filePath = value; OnPropertyChanged(nameof(FilePath)); OnPropertyChanged(nameof(HasFilePath)); OnPropertyChanged(nameof(ShowGenericSummary)); } }

        public bool HasFilePath => FilePath.Length > 0;

        /// <summary>
        /// Created lazily on first access and reused afterwards; the null second argument leaves
        /// the command always executable, with OpenFile doing its own checks.
        /// </summary>
        public ICommand OpenFileCommand => _openFileCommand ?? (_openFileCommand = new RelayCommand(OpenFile, null));

        private void OpenFile()
        {
            // The path may be from an unfinished argument stream or a file not yet written, so a
            // missing file is a silent no-op.
            if (!HasFilePath || !File.Exists(FilePath)) return;
            // UseShellExecute hands the file to its associated application; any launch failure is
            // swallowed so a click can never throw into the UI.
            try { Process.Start(new ProcessStartInfo(FilePath) { UseShellExecute = true }); }
            catch { }
        }

        public bool IsShellTool => CommonToolSummaryFormatter.IsShellTool(Name);

        public string DisplayName => IsShellTool ? ">" : Name;

        public string Arguments
        {
            get { return _arguments; }
            private set { if (_arguments == value) return; _arguments = value; OnPropertyChanged(nameof(Arguments)); }
        }

        public string ArgumentsSummary
        {
            get { return _argumentsSummary; }
            private set { if (_argumentsSummary == value) return; _argumentsSummary = value; OnPropertyChanged(nameof(ArgumentsSummary)); OnPropertyChanged(nameof(ShowGenericSummary)); }
        }

        public bool ShowGenericSummary => !HasFilePath && ArgumentsSummary.Length > 0;

        public string ArgumentsDisplay
        {
            get { return _argumentsDisplay; }
            private set { if (_argumentsDisplay == value) return; _argumentsDisplay = value; OnPropertyChanged(nameof(ArgumentsDisplay)); OnPropertyChanged(nameof(ShowRawArguments)); }
        }

        public bool HasDiff => DiffLines.Count > 0;

        public string DiffStats
        {
            get { return _diffStats; }
            private set { if (_diffStats == value) return; _diffStats = value; OnPropertyChanged(nameof(DiffStats)); }
        }

        public void AppendArgsDelta(string delta)
        {
            if (string.IsNullOrEmpty(delta)) return;
            _argsBuilder.Append(delta);
            // The builder is the only accumulated state; Arguments is replaced with the full text
            // each time, not appended to.
            Arguments = _argsBuilder.ToString();

            if (IsArgumentsContentHidden)
            {
                // Once the cumulative payload blows past the display cap, it stops feeding the auxiliary
                // representations below (each of which would otherwise parse or reformat the same text
                // again). Those are dropped rather than truncated: a clipped JSON document parses as an
                // error, and a clipped diff is worse than no diff.
                ArgumentsDisplay = HiddenContentMessage;
                // Only clears and raises notifications when a diff was shown, so later deltas past
                // the cap cost no UI churn.
                if (DiffLines.Count > 0)
                {
                    DiffLines.Clear();
                    DiffStats = string.Empty;
                    OnPropertyChanged(nameof(HasDiff));
                    OnPropertyChanged(nameof(ShowRawArguments));
                }
            }
            else
            {
                // Order matters: UpdateArgumentText sets the summary first, and UpdateDiff may
                // then overwrite it with a failure summary.
                UpdateArgumentText();
                UpdateDiff();
                UpdateFilePath();
            }

            OnPropertyChanged(nameof(IsArgumentsContentHidden));
        }

        public bool IsArgumentsContentHidden => Arguments.Length > ContentDisplayLimit;

        private void UpdateFilePath()
        {
            // Runs on every delta but only parses once the JSON is complete; FilePath keeps its
            // last resolved value until a new path is parsed.
            if (!IsFileTool || string.IsNullOrWhiteSpace(Arguments)) return;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(Arguments))
                {
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("path", out JsonElement v)
                        && v.ValueKind == JsonValueKind.String)
                    {
                        FilePath = ResolvePath(v.GetString());
                    }
                }
            }
            catch (JsonException) { /* still streaming */ }
        }

        /// <summary>
        /// Relative paths resolve against WorkingDirectory when set, else the process's current
        /// directory; malformed paths yield empty rather than throwing.
        /// </summary>
        private string ResolvePath(string suppliedPath)
        {
            if (string.IsNullOrWhiteSpace(suppliedPath)) return string.Empty;
            try
            {
                return string.IsNullOrEmpty(WorkingDirectory)
                    ? Path.GetFullPath(suppliedPath)
                    : Path.GetFullPath(suppliedPath, WorkingDirectory);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// For <c>edit</c>/<c>write</c>, derives the reviewable diff rather than letting the raw argument
        /// payload stand in for it. A no-op for every other tool.
        /// </summary>
        private void UpdateDiff()
        {
            if (!EditToolFormatter.Handles(Name)) return;
            // When formatting fails the previous diff rows stay as they are, so a half-streamed
            // payload does not blank an already shown diff.
            if (!EditToolFormatter.TryFormat(Name, Arguments,
                    out System.Collections.Generic.IReadOnlyList<DiffLine> lines, out string failureSummary))
                return;

            int added = TextDiff.CountAdded(lines);
            int removed = TextDiff.CountRemoved(lines);

            DiffLines.Clear();
            foreach (DiffLine line in TextDiff.CapForDisplay(lines))
                DiffLines.Add(line);

            // The header tallies the *whole* diff, not just the rows that survived the cap, so a
            // long diff still reads as the size of the change it represents.
            if (failureSummary.Length > 0) ArgumentsSummary = failureSummary;
            var stats = new StringBuilder();
            // Zero counts are left out, e.g. 3 added and 0 removed reads "+3", and 2 and 5 read
            // "+2 -5".
            if (added > 0) stats.Append('+').Append(added);
            if (removed > 0)
            {
                if (stats.Length > 0) stats.Append(' ');
                stats.Append('-').Append(removed);
            }
            DiffStats = stats.ToString();
            OnPropertyChanged(nameof(HasDiff));
            OnPropertyChanged(nameof(ShowRawArguments));
        }

        /// <summary>False while a diff is on screen; the raw payload is then redundant and stays folded away.</summary>
        public bool ShowRawArguments => !HasDiff && !string.IsNullOrEmpty(ArgumentsDisplay);

        private void UpdateArgumentText()
        {
            string args = Arguments;
            // Whitespace-only text (e.g. the first delta) clears both views instead of showing a
            // blank block.
            if (string.IsNullOrWhiteSpace(args))
            {
                ArgumentsSummary = string.Empty;
                ArgumentsDisplay = string.Empty;
                return;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(args);
            }
            catch (JsonException)
            {
                // Incomplete or non-JSON payload while still streaming — show it faithfully, as both.
                ArgumentsSummary = Shorten(Collapse(args), SummaryLimit);
                ArgumentsDisplay = args;
                return;
            }

            using (doc)
            {
                JsonElement root = doc.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                {
                    // Valid JSON but not an object (a bare string, number, array, or null — legal as a
                    // top-level document): a one-line summary view and a verbatim view are both still
                    // needed, even though the block below has nothing to align its rows against.
                    string scalarText = FormatValue(root);
                    ArgumentsSummary = Shorten(Collapse(scalarText), SummaryLimit);
                    ArgumentsDisplay = scalarText;
                    return;
                }

                var oneLine = new StringBuilder();
                var block = new StringBuilder();

                foreach (JsonProperty prop in root.EnumerateObject())
                {
                    string value = FormatValue(prop.Value);

                    if (oneLine.Length > 0) oneLine.Append(", ");
                    oneLine.Append(prop.Name).Append(": ").Append(Shorten(Collapse(value), SummaryValueLimit));

                    // Single-line values stay on the "name: value" row; multi-line values start on
                    // the line after the name so their own layout is kept.
                    if (block.Length > 0) block.Append('\n');
                    if (value.IndexOf('\n') >= 0) block.Append(prop.Name).Append(":\n").Append(value);
                    else block.Append(prop.Name).Append(": ").Append(value);
                }

                // Common tools get a tool-specific one-line summary; anything else falls back to the
                // raw argument listing.
                ArgumentsSummary = CommonToolSummaryFormatter.TryFormat(Name, root, out string friendly) ? friendly : Shorten(oneLine.ToString(), SummaryLimit);
                ArgumentsDisplay = block.ToString();
            }
        }

        /// <summary>Renders a JSON value for the argument summary, recursively for containers.</summary>
        private static string FormatValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? string.Empty;
                case JsonValueKind.Null:
                    return "null";
                case JsonValueKind.Array:
                    // Nested items are collapsed to one line each, so containers always render on
                    // a single line even when an element holds newlines.
                    return "[" + string.Join(", ", element.EnumerateArray().Select(item => Collapse(FormatValue(item)))) + "]";
                case JsonValueKind.Object:
                    return "{" + string.Join(", ", element.EnumerateObject().Select(prop => prop.Name + ": " + Collapse(FormatValue(prop.Value)))) + "}";
                default:
                    // Numbers and true/false come back as their JSON text, e.g. 1.50 stays "1.50".
                    return element.GetRawText();
            }
        }

        /// <summary>
        /// Collapses any run of whitespace (spaces, tabs, newlines carried over in multi-line argument values) to a single space.
        /// </summary>
        private static string Collapse(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var sb = new StringBuilder(text.Length);
            bool pendingSpace = false;
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace is dropped because nothing has been written yet; trailing
                    // whitespace is dropped because the pending space is only written ahead of a
                    // later non-space character. "  a \n b " becomes "a b".
                    pendingSpace = sb.Length > 0;
                    continue;
                }

                if (pendingSpace)
                {
                    sb.Append(' ');
                    pendingSpace = false;
                }

                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Shorten(string text, int limit)
        {
            // Result is at most limit characters: limit-1 kept, trailing spaces trimmed, then one
            // ellipsis. With limit 5, "abcdefg" becomes "abcd…".
            return text.Length <= limit ? text : text.Substring(0, limit - 1).TrimEnd() + "…";
        }

        public string Output
        {
            get { return _output; }
            set
            {
                // Null is stored as empty so HasOutput and the length checks never have to handle
                // null.
                if (value == null) value = string.Empty;
                if (_output == value) return;
                _output = value;
                OnPropertyChanged(nameof(Output));
                OnPropertyChanged(nameof(OutputDisplay));
                OnPropertyChanged(nameof(HasOutput));
                OnPropertyChanged(nameof(IsOutputContentHidden));
                OnPropertyChanged(nameof(ShowInlineError));
            }
        }

        public string OutputDisplay => IsOutputContentHidden ? HiddenContentMessage : Output;

        public bool HasOutput => Output.Length > 0;

        public bool IsOutputContentHidden => Output.Length > ContentDisplayLimit;

        public ToolCallStatus Status
        {
            get { return _status; }
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(ShowInlineError));
            }
        }

        /// <summary>
        /// While a failed call is collapsed, surfaces enough of its output for the
        /// failure to be understood without expanding the tool block first.
        /// </summary>
        public bool ShowInlineError => Status == ToolCallStatus.Failed && !IsExpanded && !string.IsNullOrEmpty(Output);

        public string StatusIcon
        {
            get
            {
                switch (Status)
                {
                    case ToolCallStatus.Running: return "⟳";
                    case ToolCallStatus.Success: return "✓";
                    case ToolCallStatus.Failed:  return "✗";
                    default:                     return "?";
                }
            }
        }

        public string StatusLabel
        {
            get
            {
                switch (Status)
                {
                    case ToolCallStatus.Running: return "running";
                    case ToolCallStatus.Success: return "done";
                    case ToolCallStatus.Failed:  return "error";
                    default:                     return string.Empty;
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                OnPropertyChanged(nameof(ShowInlineError));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }


    }
}
