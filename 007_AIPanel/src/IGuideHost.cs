/*
 * Host contract: asks a list of questions asynchronously and cancellably, returning a list of
 * strings, and runs actions on the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIPanel
{
    public interface IGuideHost
    {
        Task<IReadOnlyList<string>> PromptAsync(IReadOnlyList<UserQuestionViewModel> prompts,
            CancellationToken cancellationToken);

        Task InvokeOnUiAsync(Action action);
    }
}
