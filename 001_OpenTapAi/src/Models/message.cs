namespace OpenTap.Ai.Models;

/// <summary>
/// Content is held as given, not copied, so a caller that keeps and mutates the list changes the
/// message too. Record equality compares the list by reference, not by its blocks.
/// </summary>
public record Message(MessageRole Role, IReadOnlyList<ContentBlock> Content)
{
    /// <summary>When true, the message history is automatically pruned as the conversation progresses.</summary>
    public bool IsEphemeral
    {
        // Defaults to false; set only through an object initializer or a with-expression.
        get;
        init;
    }

    /// <summary>When true, the message is hidden from the message list. Useful for injecting context to the model.</summary>
    public bool IsHidden
    {
        get;
        init;
    }

    /// <summary>Creates a user message containing only text.</summary>
    public static Message User(string text) => User([new ContentBlock.Text(text)]);

    /// <summary>Creates a user message containing the specified content blocks.</summary>
    public static Message User(IReadOnlyList<ContentBlock> content) => new(MessageRole.User, content);

    /// <summary>Creates a user message that carries one or more tool results.</summary>
    public static Message ToolResults(IEnumerable<ContentBlock.ToolResult> results) =>
        new(MessageRole.User, results.ToList<ContentBlock>());
}
