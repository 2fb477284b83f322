/*
 * Lets the assistant ask the panel user clarification questions and returns their answers as JSON;
 * it is offered only in panel sessions. The model fills Questions, ExecuteAsync cleans them, the
 * editor host collects the answers, and each answer is paired with its question by position.
 */
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AIPanel;

[Display("ask_user", "Ask the user one or more clarification questions. Provide all related questions in one call. Each question may include concise suggested answers; the user can always type a different answer.")]
public sealed class AskUserTool : ITextTool
{
    public bool IsAvailable(IterationContext context) =>
        ContextHelper.IsPanelSession(context);

    public bool AdvertiseAlways => true;

    public ToolPermissionLevel PermissionLevel { get; }

    [Display("questions", "Ordered questions to show to the user.")]
    public List<AskUserQuestion> Questions { get; set; } = new();

    public async Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
    {
        // Null or blank questions are dropped and the rest trimmed. Suggestions are trimmed,
        // blanks removed, and duplicates merged ignoring case, keeping the first, so [" Yes",
        // "yes", ""] becomes ["Yes"].
        var questions = Questions
            .Where(item => !string.IsNullOrWhiteSpace(item?.Question))
            .Select(item => new AskUserQuestion
            {
                Question = item.Question.Trim(),
                SuggestedAnswers = (item.SuggestedAnswers ?? new List<string>())
                    .Where(answer => !string.IsNullOrWhiteSpace(answer))
                    .Select(answer => answer.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .ToList();

        if (questions.Count == 0)
            return "Error: provide at least one non-empty question.";

        var host = ContextHelper.GetEditorHost(context);
        var answers = await host.AskUserAsync(questions, ct);
        // A cancelled token yields this plain message instead of JSON.
        if (ct.IsCancellationRequested)
            return "Selection canceled by user.";

        // Answers are read by index into the cleaned list, so the host must return at least one
        // answer per question, in the same order.
        return JsonSerializer.Serialize(new
        {
            answers = questions.Select((question, index) => new
            {
                question = question.Question,
                answer = answers[index]
            })
        });
    }
}

public sealed class AskUserQuestion
{
    [Display("question", "The question to ask.")]
    public string Question { get; set; } = string.Empty;

    [Display("suggestedAnswers", "Optional short suggested answers the user can choose from.")]
    public List<string> SuggestedAnswers { get; set; } = new();
}
