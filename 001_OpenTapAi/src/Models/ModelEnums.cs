namespace OpenTap.Ai.Models;

public enum MessageRole
{
    User,
    Assistant,
}

/// <summary>Native file formats a model may accept.</summary>
public enum FileMediaType
{
    Pdf,
}

[Flags]
public enum ModelModalities
{
    Text = 1,
    Image = 2,
    File = 4,
}

[Flags]
public enum ModelCapabilities
{
    None = 0,
    Compaction = 1,
    TokenCounting = 2,
}

/// <summary>The API protocol a custom endpoint speaks.</summary>
public enum ModelClientKind
{
    OpenAI,
    Anthropic,
}

/// <summary>The OpenAI API shape of an endpoint.</summary>
public enum OpenAIEndpointKind
{
    Responses,
    Chat,
}

/// <summary>Where a request's cost figure came from.</summary>
public enum CostSource
{
    None,
    Reported,
    Estimated,
}

public enum CompactionReason
{
    Manual,
    Threshold,
}
