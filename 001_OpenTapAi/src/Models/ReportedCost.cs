using System.Text.Json;

namespace OpenTap.Ai.Models;

/// <summary>
/// Reads a usage payload's optional cost field: <c>usage.cost</c> holds the USD cost of the
/// request when <c>opencode.estimated</c> is <c>false</c>, or this provider computed it through its own
/// pricing table when <c>opencode.estimated</c> is <c>true</c>, which counts as an estimated cost rather
/// than a reported one.
/// </summary>
public static class ReportedCost
{
    /// <summary>
    /// Reads a usage payload's cost. <see cref="CostSource.None"/> when it has none or a negative figure.
    /// </summary>
    public static (decimal? Cost, CostSource Source) Read(JsonElement usage)
    {
        // Any non-object payload, missing or non-numeric cost, a number outside decimal range, or
        // a negative figure yields no cost at all, so Add counts the request as unpriced.
        if (usage.ValueKind != JsonValueKind.Object
            || !usage.TryGetProperty("cost", out var cost)
            || cost.ValueKind != JsonValueKind.Number
            || !cost.TryGetDecimal(out var costUsd)
            || costUsd < 0m)
            return (null, CostSource.None);

        // Only a JSON true marks the cost as estimated; a missing opencode object, a missing flag,
        // false, or a string "true" leaves it reported.
        var estimated = usage.TryGetProperty("opencode", out var opencode)
            && opencode.ValueKind == JsonValueKind.Object
            && opencode.TryGetProperty("estimated", out var flag)
            && flag.ValueKind == JsonValueKind.True;
        return (costUsd, estimated ? CostSource.Estimated : CostSource.Reported);
    }
}
