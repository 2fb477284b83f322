using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace AIPanel;

/// <summary>
/// One reply the question proposes.
///
/// Both words are the model's: the card shows the label and echoes the value, so what the transcript
/// recorded is what the model wrote and nothing the view invented.
/// </summary>
public sealed class AnswerOption
{
    public AnswerOption(string label, string answer, bool startsGroup = false)
    {
        Label = label;
        Answer = answer;
        StartsGroup = startsGroup;
    }

    public string Label { get; }

    /// <summary>What this reply says.</summary>
    public string Answer { get; }

    /// <summary>
    /// Marks the option that opens a different option set — a checkbox after radios.
    /// </summary>
    public bool StartsGroup { get; }

    public RelayCommand? SelectCommand { get; internal set; }

    public override string ToString()
    {
        return Label;
    }
}

/// <summary>One question in a batched card.</summary>
public sealed class AnswerChoice : INotifyPropertyChanged
{
    private AnswerOption? _selectedOption;

    public AnswerChoice(string label, IReadOnlyList<AnswerOption>? options)
    {
        Label = label;
        Options = options ?? Array.Empty<AnswerOption>();
        foreach (AnswerOption option in Options)
        {
            // Each command captures its own option, so selecting it sets exactly that option.
            option.SelectCommand = new RelayCommand(() => SelectedOption = option);
        }

        // The first option starts out selected, so Answer has a value before the user clicks
        // anything.
        _selectedOption = Options.FirstOrDefault();
    }

    public string Label { get; }
    public IReadOnlyList<AnswerOption> Options { get; }

    public AnswerOption? SelectedOption
    {
        get => _selectedOption;
        set
        {
            if (ReferenceEquals(_selectedOption, value))
                return;
            _selectedOption = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Answer));
        }
    }

    /// <summary>
    /// With no options, the answer falls back to the question's own label.
    /// </summary>
    public string Answer => (SelectedOption ?? Options.FirstOrDefault())?.Answer ?? Label;

    public void SelectAnswer(string answer)
    {
        // Matching is exact and ordinal. An answer that matches no option leaves the current
        // selection unchanged.
        AnswerOption? option = Options.FirstOrDefault(option => option.Answer == answer);
        if (option != null)
            SelectedOption = option;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class UserQuestionViewModel
{
    public string Answer { get; set; } = string.Empty;

    public UserQuestionViewModel(
        string question,
        IReadOnlyList<string>? suggestedAnswers,
        string? header = null,
        string? detail = null,
        bool allowsFreeText = true,
        string? hint = null,
        bool promptsForValue = false,
        IReadOnlyList<AnswerChoice>? choices = null,
        IReadOnlyList<string>? actions = null,
        UserPromptKind kind = UserPromptKind.Question)
    {
        Question = question;
        SuggestedAnswers = suggestedAnswers;
        Choices = choices ?? Array.Empty<AnswerChoice>();
        Actions = actions ?? Array.Empty<string>();
        Header = header;
        Detail = detail;
        AllowsFreeText = allowsFreeText;
        Hint = hint;
        PromptsForValue = promptsForValue;
        Kind = kind;
        (HintPrefix, HintLink, HintSuffix) = SplitHintLink(hint);
    }

    // The hint is plain text, so this is the line that turns an address in it into something
    // clickable. Only a bare http(s) address is offered.
    private static (string Prefix, string Link, string Suffix) SplitHintLink(string? hint)
    {
        if (string.IsNullOrEmpty(hint))
            return (string.Empty, string.Empty, string.Empty);

        int start = IndexOfScheme(hint!);
        if (start < 0)
            return (hint!, string.Empty, string.Empty);

        int end = start;
        // The address runs to the first whitespace character or the end of the hint.
        while (end < hint.Length && !char.IsWhiteSpace(hint[end]))
            end++;

        // Trailing punctuation ends the sentence, not the address.
        while (end > start && ".,;:!?)]}'\"".IndexOf(hint[end - 1]) >= 0)
            end--;

        return (KeepEdgeSpace(hint.Substring(0, start), atEnd: true),
                hint.Substring(start, end - start),
                KeepEdgeSpace(hint.Substring(end), atEnd: false));
    }

    // A NoWrap link drops the space around it, so the whitespace at the edge next to the link
    // becomes a single non-breaking space.
    private static string KeepEdgeSpace(string text, bool atEnd)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        string trimmed = atEnd ? text.TrimEnd() : text.TrimStart();
        // Text with no whitespace at the edge next to the link is returned unchanged.
        if (trimmed.Length == text.Length)
            return text;
        return atEnd ? trimmed + "\u00A0" : "\u00A0" + trimmed;
    }

    /// <summary>
    /// The index of the first <c>http://</c> or <c>https://</c> in the hint, or <c>-1</c>.
    /// </summary>
    private static int IndexOfScheme(string hint)
    {
        int https = hint.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
        int http = hint.IndexOf("http://", StringComparison.OrdinalIgnoreCase);
        if (https < 0)
            return http;
        if (http < 0)
            return https;
        return https < http ? https : http;
    }

    /// <summary>The card's heading.</summary>
    public string? Header { get; }
    public UserPromptKind Kind { get; }
    public string Question { get; }

    /// <summary>Extra detail shown with the question.</summary>
    public string? Detail { get; }

    /// <summary>Where the value is to be found — not a value itself.</summary>
    public string? Hint { get; }

    /// <summary>The text of <see cref="Hint"/> before the address.</summary>
    public string HintPrefix { get; }

    /// <summary>The address inside the hint, empty when there is none.</summary>
    public string HintLink { get; }

    /// <summary>The text of <see cref="Hint"/> after the address.</summary>
    public string HintSuffix { get; }

    public bool AllowsFreeText { get; }

    public bool PromptsForValue { get; }

    /// <summary>
    /// When a value is asked for, the free-text box moves above the suggested answers.
    /// </summary>
    public int FreeTextRow => PromptsForValue ? 0 : 1;
    public int SuggestedAnswersRow => PromptsForValue ? 1 : 0;

    public bool ShowFreeTextLabel => AllowsFreeText && !PromptsForValue && (HasChoices || HasSuggestedAnswers);

    public bool FocusesFreeText => AllowsFreeText && !HasChoices && !HasSuggestedAnswers;

    public IReadOnlyList<string>? SuggestedAnswers { get; }
    public IReadOnlyList<AnswerChoice> Choices { get; }

    /// <summary>The actions drawn on the card alongside the question.</summary>
    public IReadOnlyList<string> Actions { get; }

    public bool HasActions => Actions.Count > 0;
    public bool HasChoices => Choices.Count > 0;
    public bool HasSuggestedAnswers => SuggestedAnswers != null && SuggestedAnswers.Count > 0;
}
