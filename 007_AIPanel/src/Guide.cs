/*
 * Runs a guide's questions one at a time through the host given to Bind, which must be called
 * before any prompt or Host throws. Select, AskValue, Tell, WaitFor and SelectMany all go through
 * SelectCore. SelectCore turns the choices into one UserQuestionViewModel, sends it through AskAll
 * to the host, and maps the returned text back to a choice's value by matching labels. A cancelled
 * host prompt, a blank answer and the cancel button all come back as the shared Cancel instance. A
 * title set with ShowTitle is attached to every later prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIPanel
{
    /// <summary>
    /// A step-by-step dialog shown in the panel's prompt area. A guide asks questions through a bound
    /// <see cref="IGuideHost"/> and receives the chosen answers back as values.
    /// </summary>
    public abstract class Guide
    {
        /// <summary>
        /// SelectCore returns this very instance for every cancelled or blank answer, so callers
        /// can recognize cancellation by reference.
        /// </summary>
        public static readonly Choice Cancel = new Choice("Cancel", null, ChoiceKind.Cancel);
        /// <summary>
        /// Marks the done button in SelectMany by reference; being private, no caller-supplied
        /// value can equal it.
        /// </summary>
        private static readonly object DoneMarker = new object();

        private IGuideHost _host;
        private string _title = string.Empty;

        protected CancellationToken CancellationToken { get; private set; }

        protected string Title => _title;

        private IGuideHost Host =>
            _host ?? throw new InvalidOperationException("The guide was run without being bound to a prompt area. Call Bind first.");

        internal void Bind(IGuideHost host, CancellationToken cancellationToken)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            CancellationToken = cancellationToken;
        }

        protected void ShowTitle(string title)
        {
            _title = title ?? string.Empty;
        }

        public static Choice Option(string label, object value) => new Choice(label, value, ChoiceKind.Option);

        /// <summary>
        /// The label doubles as the value, so the answer compares equal to the label string.
        /// </summary>
        public static Choice Option(string label) => new Choice(label, label, ChoiceKind.Option);

        /// <summary>
        /// The hint becomes the choice's label; its value stays null because SelectCore returns the
        /// typed text instead.
        /// </summary>
        public static Choice UserSelection(string hint = null) => new Choice(hint, null, ChoiceKind.FreeText);

        public static Choice Done(string label, object value) => new Choice(label, value, ChoiceKind.Done);

        protected Task<object> Select(string question, IEnumerable<Choice> choices, params Choice[] extra)
        {
            return SelectCore(question, null, choices, extra, false);
        }

        /// <summary>
        /// Null items are skipped; each remaining item is shown by its ToString text and answers
        /// with the item itself.
        /// </summary>
        protected Task<object> Select<T>(string question, IEnumerable<T> values, params Choice[] extra)
        {
            IEnumerable<Choice> choices = (values ?? Enumerable.Empty<T>())
                .Where(value => value != null)
                .Select(value => Option(value.ToString(), value));
            return Select(question, choices, extra);
        }

        /// <summary>
        /// Lets the user pick several of the choices one after another until they press the done button.
        /// Returns null when nothing was picked or the guide was cancelled.
        /// </summary>
        protected async Task<IReadOnlyList<object>> SelectMany(string question, IEnumerable<Choice> choices, string doneLabel = "Done")
        {
            // A private copy, so removing picked choices never changes the caller's sequence.
            List<Choice> remaining = (choices ?? Enumerable.Empty<Choice>()).Where(choice => choice != null).ToList();
            var picked = new List<Choice>();
            Choice done = Done(doneLabel, DoneMarker);

            while (remaining.Count > 0)
            {
                // With question "Pick tools." and A and B already picked, the prompt reads "Pick
                // tools. Selected: A, B."
                string prompt = picked.Count == 0
                    ? question
                    : question + " Selected: " + string.Join(", ", picked.Select(choice => choice.Label)) + ".";
                object answer = await Select(prompt, remaining, done);
                if (answer == DoneMarker)
                    break;

                // Cancel or any other answer matching no remaining value makes the whole call
                // return null, discarding what was already picked.
                Choice match = remaining.FirstOrDefault(choice => Equals(choice.Value, answer));
                if (match == null)
                    return null;

                remaining.Remove(match);
                picked.Add(match);
            }

            // Pressing done before picking anything yields null, the same as cancelling.
            return picked.Count == 0 ? null : picked.Select(choice => choice.Value).ToList();
        }

        protected Task<object> AskValue(string question, string hint = null, params Choice[] extra)
        {
            // No option buttons are offered; text entry is on and a Cancel button is added.
            return SelectCore(question, hint, Array.Empty<Choice>(), extra, true);
        }

        protected async Task Tell(string message, string acknowledgement = "OK")
        {
            // Cancel is left out, so the acknowledgement button is the only way to answer; its
            // value is ignored.
            await SelectCore(message, null, new[] { Done(acknowledgement, acknowledgement) }, Array.Empty<Choice>(), false, appendCancel: false);
        }

        /// <summary>
        /// Shows a message while the work runs. Returns false when the user dismissed it before the work finished.
        /// </summary>
        protected async Task<bool> WaitFor(Task work, string message, string hint = null)
        {
            // Cancelled either by the guide's own token or below, once the work has finished, to
            // withdraw the prompt.
            using var dismiss = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken);
            Task<object> prompt = SelectCore(message, hint, Array.Empty<Choice>(), Array.Empty<Choice>(), false, true, dismiss.Token);
            // The prompt finishing first means the user pressed Cancel or the guide was cancelled;
            // the work is then left running without being awaited.
            if (await Task.WhenAny(work, prompt) != work)
                return false;

            // Withdrawing the prompt makes AskAll return null instead of throwing, so awaiting it
            // completes; awaiting the work afterwards surfaces any exception it raised.
            dismiss.Cancel();
            await prompt;
            await work;
            return true;
        }

        protected Task<IReadOnlyList<string>> AskAll(IReadOnlyList<UserQuestionViewModel> questions)
        {
            return AskAll(questions, CancellationToken);
        }

        private async Task<IReadOnlyList<string>> AskAll(IReadOnlyList<UserQuestionViewModel> questions, CancellationToken cancellationToken)
        {
            // An empty list gives an empty array, unlike cancellation, which gives null.
            if (questions == null || questions.Count == 0)
                return Array.Empty<string>();

            try
            {
                return await Host.PromptAsync(questions, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        protected Task OnUiThread(Action action)
        {
            return Host.InvokeOnUiAsync(action);
        }

        private async Task<object> SelectCore(string question, string hint, IEnumerable<Choice> choices, Choice[] extra, bool promptsForValue, bool appendCancel = true, CancellationToken? cancellationToken = null)
        {
            List<Choice> all = (choices ?? Enumerable.Empty<Choice>())
                .Concat(extra ?? Array.Empty<Choice>())
                .Where(choice => choice != null)
                .ToList();
            // Cancel is added once, unless a Cancel-kind choice is already among the choices.
            if (appendCancel && all.All(choice => choice.Kind != ChoiceKind.Cancel))
                all.Add(Cancel);

            // Only the first free-text choice is used; later ones are ignored.
            Choice freeText = all.FirstOrDefault(choice => choice.Kind == ChoiceKind.FreeText);
            List<Choice> buttons = all.Where(choice => choice.Kind == ChoiceKind.Option).ToList();
            // Cancel-kind actions are listed before done actions.
            List<Choice> actions = all.Where(choice => choice.Kind == ChoiceKind.Cancel)
                .Concat(all.Where(choice => choice.Kind == ChoiceKind.Done))
                .ToList();

            var prompt = new UserQuestionViewModel(
                question,
                buttons.Select(choice => choice.Label).ToList(),
                string.IsNullOrEmpty(_title) ? null : _title,
                null,
                promptsForValue || freeText != null,
                hint ?? freeText?.Label,
                promptsForValue,
                null,
                actions.Select(choice => choice.Label).ToList(),
                UserPromptKind.Question);

            IReadOnlyList<string> answers = await AskAll(new[] { prompt }, cancellationToken ?? CancellationToken);
            // Surrounding whitespace is dropped, so an answer of only spaces counts as empty and
            // is treated as cancellation.
            string answer = answers?.FirstOrDefault()?.Trim();
            if (string.IsNullOrEmpty(answer))
                return Cancel;

            // Ordinal match over buttons and actions, so typed text equal to a label selects that
            // choice: typing "Leave empty" into an AskValue prompt offering Skip returns Skip's
            // value.
            Choice picked = buttons.Concat(actions)
                .FirstOrDefault(choice => string.Equals(choice.Label, answer, StringComparison.Ordinal));
            if (picked != null)
                return picked.Kind == ChoiceKind.Cancel ? Cancel : picked.Value;

            // Unmatched text is returned only when text entry was offered; otherwise it is treated
            // as Cancel.
            return !promptsForValue && freeText == null ? (object)Cancel : answer;
        }
    }
}
