/*
 * Binds a provider to one of its model definitions and settles which reasoning effort applies. The
 * model's limits and modalities are passed through from the definition. Equality, hashing and the
 * display string use the model id, provider name and chosen effort, compared without regard to
 * case, so two selections of the same model at the same effort match even when spelled
 * differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenTap.Ai.Models;

/// <summary>
/// A concrete provider/model selection with resolved session options.
/// </summary>
public class ModelInfo
{
    public ModelInfo(ModelProvider provider, ModelDefinition definition, string? reasoningEffort = null)
    {
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        // A null argument falls back to the definition's default, and if that is null too, the
        // selection has no effort. Any other value must appear in the definition's list, matched
        // ignoring case, and the list's own spelling is stored: "HIGH" against ["low","high"]
        // stores "high", while "max" throws ArgumentException.
        reasoningEffort ??= definition.DefaultReasoningEffort;
        ReasoningEffort = reasoningEffort is null
            ? null
            : definition.ReasoningEfforts.FirstOrDefault(value =>
                  string.Equals(value, reasoningEffort, StringComparison.OrdinalIgnoreCase))
              ?? throw new ArgumentException(
                  $"Reasoning effort '{reasoningEffort}' is not supported by model '{definition.Id}'.",
                  nameof(reasoningEffort));
    }

    public ModelProvider Provider { get; }
    public ModelDefinition Definition { get; }
    
    public string Id => Definition.Id;
    public string DisplayName => Definition.DisplayName;
    public int ContextWindow => Definition.ContextWindow;
    public int MaxOutputTokens => Definition.MaxOutputTokens;
    public ModelModalities InputModalities => Definition.InputModalities;
    public ModelModalities OutputModalities => Definition.OutputModalities;

    public bool SupportsFileInput(FileMediaType mediaType) =>
        Enum.IsDefined(mediaType)
        && InputModalities.HasFlag(ModelModalities.File)
        && Definition.FileInputMediaTypes.Contains(mediaType);

    public IReadOnlyList<string> ReasoningEfforts => Definition.ReasoningEfforts;
    public string? ReasoningEffort { get; }

    public override bool Equals(object? obj)
    {
        return obj is ModelInfo other
               && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Provider.Name, other.Provider.Name, StringComparison.OrdinalIgnoreCase)
               && string.Equals(ReasoningEffort, other.ReasoningEffort, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower-casing each part keeps the hash in step with the case-insensitive Equals, so "GPT" and
    /// "gpt" hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            Id.ToLowerInvariant(),
            Provider.Name.ToLowerInvariant(),
            ReasoningEffort?.ToLowerInvariant());

    public override string ToString()
    {
        // The comparison is ordinal, so a display name that differs from the id only in case is
        // still shown: provider "p", id "m", display "M", effort "high" gives "p/m (M) [high]".
        var display = string.Equals(DisplayName, Id, StringComparison.Ordinal)
            ? $"{Provider.Name}/{Id}"
            : $"{Provider.Name}/{Id} ({DisplayName})";
        return ReasoningEffort is null ? display : $"{display} [{ReasoningEffort}]";
    }
}
