using OpenTap.Ai.Models;

namespace AIPanel;

/// <summary>
/// Reconstructs a UI transcript from the persisted wire history.
///
/// Everything the model is shown lives in the wire, so a resumed session is rebuilt from it with no
/// bookkeeping to merge against. Only what the wire does not carry is overlaid back on afterwards:
/// the events the transcript keeps outside the conversation, and the ephemeral state of a rebuilt
/// part.
/// </summary>
internal static class SessionTranscript
{
    /// <summary>
    /// The transcript for a resumed session. A wire that is empty or missing yields an empty
    /// transcript, so a Chat with an overlay but no wire still shows what it recorded there.
    /// </summary>
    internal static List<ChatMessageState> Build(
        IReadOnlyList<Message>? wire,
        IReadOnlyList<MessageOverlayState>? overlay)
    {
        // A null wire is treated as empty, so the overlay alone can still seed the transcript with
        // system events and failed agent turns.
        List<ChatMessageState> messages = BuildFromWire(wire ?? Array.Empty<Message>());
        ApplyOverlay(messages, overlay);
        return messages;
    }

    /// <summary>
    /// The wire index to cut at for an edit of the user message at <paramref name="uiIndex"/>, or
    /// <c>-1</c> when the wire holds no matching user turn.
    ///
    /// The user messages before <paramref name="uiIndex"/> are counted, and the wire is cut at the
    /// user turn with the same ordinal.
    /// </summary>
    internal static int FindWireCutIndex(IReadOnlyList<Message>? wire, IReadOnlyList<ChatMessage>? messages, int uiIndex)
    {
        if (wire == null || messages == null || uiIndex < 0 || uiIndex >= messages.Count)
            return -1;

        // The ordinal of the edited user message among the UI's user messages, counting only the
        // ones before it. For example, UI user messages at 0, 2 and 5 give turn 2 for uiIndex 5.
        int turn = 0;
        for (int i = 0; i < uiIndex; i++)
        {
            if (messages[i].Role == ChatRole.User)
                turn++;
        }

        int seen = 0;
        for (int i = 0; i < wire.Count; i++)
        {
            // Wire user entries that only carry tool results are not turns, so they are not
            // counted. Otherwise the ordinals on both sides would drift apart.
            if (StartsUserTurn(wire[i]))
            {
                if (seen == turn)
                    return i;
                seen++;
            }
        }

        return -1;
    }

    // ------------------------------------------------------------------ wire

    /// <summary>
    /// Folds the wire into chat messages. A run of wire entries the provider split apart — prose before
    /// and after a tool call, or each parallel call's result in its own entry — is one reply. A result
    /// lands on the tool use it answers, whichever entry it sits in.
    /// </summary>
    private static List<ChatMessageState> BuildFromWire(IReadOnlyList<Message> wire)
    {
        List<ChatMessageState> rebuilt = new();
        Dictionary<string, MessagePartState> toolParts = new(StringComparer.Ordinal);
        ChatMessageState? reply = null;

        foreach (Message message in wire)
        {
            // Entries with no content are skipped and neither start nor end a reply.
            if (message?.Content == null)
                continue;

            if (message.Role == MessageRole.User)
            {
                foreach (ContentBlock.ToolResult result in message.Content.OfType<ContentBlock.ToolResult>())
                {
                    // The result is matched by id against every tool use seen so far, not just the
                    // latest reply. This lets parallel results spread over separate entries still
                    // find their call.
                    if (result.ToolUseId != null && toolParts.TryGetValue(result.ToolUseId, out MessagePartState? part))
                    {
                        part.Output = string.Join(
                            Environment.NewLine,
                            result.Content.OfType<ContentBlock.Text>().Select(block => block.Value));
                        part.Status = result.IsError ? ToolCallStatus.Failed : ToolCallStatus.Success;

                        // A question shows the answers it collected as a card of its own, placed right
                        // after the tool part that asked it.
                        if (QuestionAnswerPart.FromToolResult(part.Name, part.Output, result.IsError) is { } card)
                        {
                            // The owning message is searched for because a result can arrive after
                            // other messages have been added since the call.
                            ChatMessageState? owner = rebuilt.LastOrDefault(candidate => candidate.Parts.Contains(part));
                            owner?.Parts.Insert(owner.Parts.IndexOf(part) + 1, new MessagePartState { Kind = "questionAnswers", Text = part.Output });
                        }
                    }
                }

                // A user entry made only of tool results keeps the current reply open. Later
                // assistant entries then fold into the same reply.
                if (!StartsUserTurn(message))
                    continue;

                string text = string.Join(
                    "\n\n",
                    message.Content.OfType<ContentBlock.Text>().Select(block => block.Value).Where(value => !string.IsNullOrWhiteSpace(value)));
                int images = message.Content.OfType<ContentBlock.Image>().Count();
                ChatMessageState user = new()
                {
                    Role = ChatRole.User,
                    Text = text
                };
                for (int i = 0; i < images; i++)
                {
                    // The bytes are not in the repaired request, and the name is not in the payload
                    // either; what the panel can still say is that an image was part of the turn.
                    user.Attachments.Add(new MessageAttachmentState { FileName = "image", IsImage = true });
                }
                rebuilt.Add(user);
                // A real user turn closes the reply, so the next assistant entry starts a new
                // message.
                reply = null;
            }
            else
            {
                // The same reply object is reused across consecutive assistant entries. The
                // Contains check keeps it from being added twice.
                reply ??= new ChatMessageState { Role = ChatRole.Agent };
                if (!rebuilt.Contains(reply))
                    rebuilt.Add(reply);

                foreach (ContentBlock block in message.Content)
                {
                    switch (block)
                    {
                        // Empty text and reasoning blocks are dropped so they create no empty
                        // parts.
                        case ContentBlock.Text text when !string.IsNullOrEmpty(text.Value):
                            AppendRun(reply, "text", text.Value);
                            break;
                        case ContentBlock.Reasoning reasoning when !string.IsNullOrEmpty(reasoning.Value):
                            AppendRun(reply, "reasoning", reasoning.Value);
                            break;
                        case ContentBlock.ToolUse use:
                            MessagePartState part = new()
                            {
                                Kind = "tool",
                                Id = use.Id ?? string.Empty,
                                Name = use.Name,
                                Arguments = use.ArgumentsJson,
                                // A call with no result after it never finished.
                                Status = ToolCallStatus.Running
                            };
                            reply.Parts.Add(part);
                            // A call without an id is still shown, but no result can ever reach
                            // it. The sweep below then marks it failed.
                            if (!string.IsNullOrEmpty(use.Id))
                                toolParts[use.Id] = part;
                            break;
                    }
                }
            }
        }

        // Any call still Running when the wire ends got no result and is shown as failed.
        foreach (MessagePartState part in toolParts.Values)
        {
            if (part.Status == ToolCallStatus.Running)
                part.Status = ToolCallStatus.Failed;
        }

        return rebuilt;
    }

    private static bool StartsUserTurn(Message message)
    {
        if (message?.Content == null || message.Role != MessageRole.User)
            return false;
        if (message.Content.OfType<ContentBlock.Image>().Any())
            return true;
        return message.Content.OfType<ContentBlock.Text>().Any(block => !string.IsNullOrWhiteSpace(block.Value));
    }

    private static void AppendRun(ChatMessageState reply, string kind, string value)
    {
        // Merging only looks at the last part, so text split by a tool call stays as two separate
        // runs.
        MessagePartState? last = reply.Parts.Count > 0 ? reply.Parts[^1] : null;
        if (last != null && last.Kind == kind)
        {
            // Consecutive content of the same kind is one run, separated by a blank line.
            last.Text = last.Text.Length == 0 ? value : last.Text + "\n\n" + value;
        }
        else
        {
            reply.Parts.Add(new MessagePartState { Kind = kind, Text = value });
        }
    }

    // --------------------------------------------------------------- overlay

    /// <summary>
    /// Lays the saved events back over the rebuilt transcript. Each entry is matched to the first
    /// rebuilt message of the same role at or after the last one consumed, so an event lands on the
    /// turn it followed even if an earlier one had no counterpart left to carry it. Anything without
    /// one is dropped rather than placed wrongly.
    /// </summary>
    private static void ApplyOverlay(List<ChatMessageState> rebuilt, IReadOnlyList<MessageOverlayState>? overlay)
    {
        if (overlay == null || overlay.Count == 0)
            return;

        // Placement only moves forward. Every match or insert advances floor past itself, so
        // overlay entries keep their order and never land before an earlier one.
        int floor = 0;
        foreach (MessageOverlayState entry in overlay)
        {
            if (entry == null)
                continue;

            if (entry.Role == ChatRole.System)
            {
                // Status and cost events are never sent to the model, so there is nothing in the wire
                // to align them with; they go in at the current position.
                rebuilt.Insert(floor, new ChatMessageState { Role = ChatRole.System, Text = entry.Text ?? string.Empty });
                // Moving past the inserted event keeps later entries after it.
                floor++;
                continue;
            }

            int match = FindByRole(rebuilt, entry.Role, floor);
            if (match < 0)
            {
                // Only a failed agent turn is kept without a counterpart in the wire.
                if (entry.Role != ChatRole.Agent || string.IsNullOrEmpty(entry.ErrorTitle))
                    continue;

                // The failed turn is inserted at the current position, because no wire message is
                // left to carry it.
                match = floor;
                rebuilt.Insert(match, new ChatMessageState { Role = ChatRole.Agent });
            }

            floor = match + 1;
            Annotate(rebuilt[match], entry);
        }
    }

    private static int FindByRole(List<ChatMessageState> rebuilt, ChatRole role, int start)
    {
        for (int i = start; i < rebuilt.Count; i++)
        {
            if (rebuilt[i].Role == role)
                return i;
        }

        return -1;
    }

    private static void Annotate(ChatMessageState message, MessageOverlayState entry)
    {
        // The wire carries the prompt as the model saw it, with the app's context prepended; the
        // overlay keeps the text the user actually typed, so that copy is what the transcript shows.
        if (message.Role == ChatRole.User && !string.IsNullOrEmpty(entry.Text))
            message.Text = entry.Text;

        // These fields are always copied over, even when they are null in the entry, since the
        // wire carries none of them.
        message.ErrorTitle = entry.ErrorTitle;
        message.ErrorMessage = entry.ErrorMessage;
        message.ErrorDetails = entry.ErrorDetails;
        message.DurationMs = entry.DurationMs;
        message.InputTokens = entry.InputTokens;
        message.CachedInputTokens = entry.CachedInputTokens;
        message.UsageTotals = entry.UsageTotals;
        message.OutputTokens = entry.OutputTokens;
        message.ToolCallsExpanded = entry.ToolCallsExpanded;

        // The wire keeps no image bytes or names, so the overlay is what brings the thumbnail back.
        if (entry.Attachments is { Count: > 0 })
        {
            // The wire's generic image placeholders are replaced rather than appended to, so no
            // image shows twice.
            message.Attachments.Clear();
            message.Attachments.AddRange(entry.Attachments);
        }

        if (entry.Parts == null)
            return;

        // The questions cards are skipped on both sides: each is rebuilt from the result that answered
        // it, so only the remaining parts are lined up against each other.
        int i = 0;
        foreach (PartOverlayState saved in entry.Parts)
        {
            // A null saved part falls through and fails KindMatches (a null kind matches nothing),
            // so the dereference below only runs for a matching part.
            if (saved?.Kind == "questionAnswers")
                continue;
            while (i < message.Parts.Count && message.Parts[i].Kind == "questionAnswers")
                i++;
            if (i >= message.Parts.Count)
                break;

            MessagePartState part = message.Parts[i++];
            // Once the kinds part company the rest cannot be lined up either.
            if (!KindMatches(saved?.Kind, part.Kind))
                break;

            part.IsExpanded = saved!.IsExpanded;
            part.GroupExpanded = saved.GroupExpanded;
        }
    }

    /// <summary>
    /// A part saved as a subagent is rebuilt from the wire as a plain tool call, so the two are
    /// treated as the same kind here.
    /// </summary>
    private static bool KindMatches(string? saved, string rebuilt)
        => string.Equals(saved, rebuilt, StringComparison.Ordinal)
            || (saved == "subagent" && rebuilt == "tool");
}
