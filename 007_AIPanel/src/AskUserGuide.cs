namespace AIPanel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using OpenTap.Ai;

    /// <summary>
    /// Runs an <c>ask_user</c> tool call as a wizard inside the chat column, one question after
    /// another.
    /// </summary>
    public sealed class AskUserGuide : Guide
    {
        private readonly System.Collections.Generic.IReadOnlyList<AskUserQuestion> _questions;

        public AskUserGuide(System.Collections.Generic.IReadOnlyList<AskUserQuestion> questions)
        {
            // A null list is treated like an empty one, so RunAsync never sees null.
            _questions = questions ?? Array.Empty<AskUserQuestion>();
        }

        /// <returns>
        /// The answer to each question, in order; an empty list when there were no questions or no
        /// answers came back.
        /// </returns>
        public async Task<IReadOnlyList<string>> RunAsync()
        {
            if (_questions.Count == 0)
            {
                return Array.Empty<string>();
            }

            var questions = _questions
                .Select(question => new UserQuestionViewModel(
                    question.Question,
                    question.SuggestedAnswers,
                    allowsFreeText: true,
                    kind: UserPromptKind.Question))
                .ToList();
            // A null result, meaning the wizard was dismissed, becomes an empty list, so the
            // caller cannot tell a dismissal from having no questions.
            return await AskAll(questions) ?? Array.Empty<string>();
        }
    }
}
