using System.ComponentModel;

namespace OpenTap.Ai.Models;

/// <summary>A selectable model definition.</summary>
public class ModelDefinition
{
    /// <summary>
    /// Empty by default because the serializer uses the parameterless constructor; the other
    /// constructor always sets a value.
    /// </summary>
    [Display("Model ID", "The unique identifier for this model.")]
    public string Id { get; set; } = string.Empty;

    [Display("Display Name", "The human-readable name for this model.")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Kept as an array while the constructor accepts any list, so ToArray copies the caller's list
    /// and later changes to it do not leak in.
    /// </summary>
    [Display("File Input Media Types", "Native file formats, such as Pdf. Requires the File input modality. Configure only formats supported by the model and endpoint. Empty means none.")]
    public FileMediaType[] FileInputMediaTypes { get; set; } = [];

    [Display("Reasoning Efforts", "The reasoning effort values supported by this model.")]
    public IReadOnlyList<string> ReasoningEfforts { get; set; } = [];

    /// <summary>Parameterless constructor is required as OpenTAP serializer needs a default constructor to instantiate instances.</summary>
    public ModelDefinition()
    {
    }
    
    /// <summary>Creates a model definition.</summary>
    public ModelDefinition(
        string id,
        int contextWindow = 100_000,
        string? displayName = null,
        int maxOutputTokens = 0,
        ModelModalities inputModalities = ModelModalities.Text,
        ModelModalities outputModalities = ModelModalities.Text,
        IReadOnlyList<string>? reasoningEfforts = null,
        string? defaultReasoningEffort = null,
        IReadOnlyList<FileMediaType>? fileInputMediaTypes = null)
    {
        Id = id;
        ContextWindow = contextWindow;
        // A null display name falls back to the id, so ToString then prints the id alone rather
        // than repeating it in parentheses.
        DisplayName = displayName ?? id;
        // Zero is the default here; the constructor itself gives it no special meaning.
        MaxOutputTokens = maxOutputTokens;
        InputModalities = inputModalities;
        OutputModalities = outputModalities;
        // Null becomes an empty list so readers never need a null check; an empty list means no
        // efforts are offered.
        ReasoningEfforts = reasoningEfforts ?? [];
        // Not checked against ReasoningEfforts, so it may name a value outside that list or be
        // null.
        DefaultReasoningEffort = defaultReasoningEffort;
        FileInputMediaTypes = fileInputMediaTypes?.ToArray() ?? [];
    }

    /// <summary>Maximum number of tokens the model can process in a single request.</summary>
    [Display("Context Window", "The maximum number of tokens the model can process in a single request.")]
    public int ContextWindow { get; set; }

    /// <summary>Maximum number of tokens the model can generate in a single response.</summary>
    [Display("Max Output Tokens", "The maximum number of tokens the model can generate in a single response.")]
    public int MaxOutputTokens { get; set; }

    /// <summary>Modalities the model accepts as input.</summary>
    [Display("Input Modalities", "The types of input this model can handle.")]
    public ModelModalities InputModalities { get; set; }

    /// <summary>Modalities the model can produce as output.</summary>
    [Display("Output Modalities", "The types of output this model can produce.")]
    public ModelModalities OutputModalities { get; set; }

    /// <summary>Default value of <see cref="ReasoningEfforts"/>.</summary>
    [Display("Default Reasoning Effort", "The reasoning effort used when none is selected. Leave empty to use the provider default.")]
    public string? DefaultReasoningEffort { get; set; }

    /// <inheritdoc />
    public override string ToString() => DisplayName != Id
        ? $"{Id} ({DisplayName})"
        : Id ?? "";
}
