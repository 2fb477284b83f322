/*
 * Base for providers: each lists its model definitions and streams response events for a request.
 * Token counting, compaction, capabilities and cost estimation are optional, and their defaults
 * report nothing or fail. Subclasses can pass streamed events through PriceUsage so usage events
 * gain a cost from their own EstimateCost override.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace OpenTap.Ai.Models;

/// <summary>
/// Represents a model provider with its available models.
/// </summary>
public abstract class ModelProvider : Resource
{
    public abstract ModelDefinition[] AvailableModels { get; set; }
    
    /// <summary>
    /// Send a request and get the response.
    /// This is the core method that must be implemented by all providers.
    /// </summary>
    public abstract IAsyncEnumerable<StreamEvent> StreamResponseAsync(ModelRequest request,
        CancellationToken cancellationToken);

    public virtual (decimal? CostUsd, CostSource Source) EstimateCost(
        string model,
        int inputTokens,
        int outputTokens,
        int cacheReadTokens = 0,
        int cacheCreationTokens = 0) => (null, CostSource.None);

    protected StreamEvent PriceUsage(string model, StreamEvent streamEvent)
    {
        // Non-usage events, and usage events that already carry a cost source, are returned
        // unchanged, so a cost the provider reported is not replaced by an estimate.
        if (streamEvent is not StreamEvent.Usage usage || usage.CostSource != CostSource.None)
            return streamEvent;

        var (cost, source) = EstimateCost(
            model,
            usage.InputTokens,
            usage.OutputTokens,
            usage.CacheReadTokens,
            usage.CacheCreationTokens);

        // If the estimate also reports no source, the original event goes back; otherwise a copy
        // made with `with` carries the cost and its source.
        return source == CostSource.None
            ? usage
            : usage with
            {
                CostUsd = cost,
                CostSource = source
            };
    }

    public virtual ModelCapabilities GetCapabilities(string model) => ModelCapabilities.None;

    /// <summary>
    /// The unsupported default is a faulted task, so callers see NotSupportedException when they
    /// await it rather than at the call.
    /// </summary>
    public virtual Task<TokenCountResult> CountTokensAsync(
        ModelRequest request,
        CancellationToken cancellationToken) =>
        Task.FromException<TokenCountResult>(
            new NotSupportedException("Token counting is not supported by this provider/model."));

    public virtual Task<CompactionResult> CompactAsync(
        ModelRequest request,
        CancellationToken cancellationToken) =>
        Task.FromException<CompactionResult>(
            new NotSupportedException("Native compaction is not supported by this provider/model."));
}
