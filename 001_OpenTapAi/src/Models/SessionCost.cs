using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenTap.Ai.Models;

/// <summary>
/// USD cost accumulated by a session, broken down by the source of the per-request figure.
/// The follow-up request that compaction folds in is not counted in any per-request tally: a folded estimate
/// displaces the original request, and a folded provider-reported cost when that request was estimated.
/// </summary>
public record SessionCost
{
    /// <summary>
    /// Accumulated USD cost: provider-reported figures where available, provider-estimated figures where no exact one was reported.
    /// </summary>
    public decimal TotalUsd { get; init; }

    /// <summary>
    /// Requests whose cost was reported by the provider.
    /// </summary>
    public int ReportedRequests { get; init; }

    /// <summary>
    /// Requests whose cost was computed by the provider through its own pricing table, which can lag the provider behind.
    /// </summary>
    public int EstimatedRequests { get; init; }

    /// <summary>
    /// Trailing requests that produced no cost figure. The total is then incomplete rather than the session costing nothing.
    /// </summary>
    public int UnpricedRequests { get; init; }

    /// <summary>
    /// Whether a cost was accumulated at all.
    /// </summary>
    [JsonIgnore]
    public bool HasCost => ReportedRequests + EstimatedRequests > 0;

    /// <summary>
    /// Whether any accumulated requests were provider-estimated rather than provider-reported.
    /// </summary>
    [JsonIgnore]
    public bool IsEstimated => EstimatedRequests > 0;

    /// <summary>
    /// Whether any requests lack a cost figure, leaving <see cref="TotalUsd"/> incomplete.
    /// </summary>
    [JsonIgnore]
    public bool IsPartial => UnpricedRequests > 0;

    /// <summary>
    /// Returns a copy with one request's cost added under the given source.
    /// </summary>
    public SessionCost Add(decimal? costUsd, CostSource source) => costUsd is { } usd
        ? source switch
        {
            CostSource.None => this with { UnpricedRequests = UnpricedRequests + 1 },
            CostSource.Reported => this with { TotalUsd = TotalUsd + usd, ReportedRequests = ReportedRequests + 1 },
            _ => this with { TotalUsd = TotalUsd + usd, EstimatedRequests = EstimatedRequests + 1 },
        }
        : this with { UnpricedRequests = UnpricedRequests + 1 };

    /// <summary>
    /// Returns the element-wise sum of two costs.
    /// </summary>
    public SessionCost Add(SessionCost other) => new()
    {
        TotalUsd = TotalUsd + other.TotalUsd,
        ReportedRequests = ReportedRequests + other.ReportedRequests,
        EstimatedRequests = EstimatedRequests + other.EstimatedRequests,
        UnpricedRequests = UnpricedRequests + other.UnpricedRequests,
    };
}
