using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace AIPanel;

/// <summary>
/// Token counts for one assistant reply or one conversation.
/// </summary>
/// <param name="InputTokens">Non-cached input tokens.</param>
/// <param name="CachedInputTokens">
/// <c>0</c> when a successful history has no cached input tokens. <c>null</c> means the provider
/// or saved history did not expose cache telemetry, so the UI must render unavailable rather than zero.
/// </param>
/// <param name="IsPartial">True when the totals come from legacy history and may be incomplete.</param>
public sealed record TokenUsageTotals(
    long InputTokens = 0,
    long OutputTokens = 0,
    long? CachedInputTokens = 0,
    bool IsPartial = false)
{
    /// <summary>
    /// Converts legacy failed-run totals. Negative counts are clamped to zero, and a missing cached
    /// count is unknown unless there was no input at all.
    /// </summary>
    public static TokenUsageTotals FromLegacy(int input, int output, int? cached)
        => new(
            Math.Max(0, input),
            Math.Max(0, output),
            cached == null ? input > 0 ? null : 0 : Math.Max(0, cached.Value),
            input > 0 || output > 0);

    /// <summary>
    /// Adds reply or conversation totals. Null cached tokens are a true unknown and therefore
    /// poison the cumulative value. Partial is sticky because that value is already legacy.
    /// </summary>
    public TokenUsageTotals Add(TokenUsageTotals other)
        => new(
            InputTokens + other.InputTokens,
            OutputTokens + other.OutputTokens,
            CachedInputTokens is { } mine && other.CachedInputTokens is { } theirs ? mine + theirs : null,
            IsPartial || other.IsPartial);

    /// <summary>
    /// The tooltip is derived from the other fields, so it is not serialized.
    /// </summary>
    [JsonIgnore]
    public string Tooltip
        => $"{(IsPartial ? "(partial history)\n" : string.Empty)}Input tokens: {InputTokens:N0} ({(CachedInputTokens is { } cached ? $"{cached:N0} cached" : "cached unavailable")})\nOutput tokens: {OutputTokens:N0}";
}

/// <summary>
/// Adds one model request at a time. A newer estimate for the same provider request replaces the
/// previous estimate, so provider response-header refinements cannot be double-counted.
/// </summary>
internal sealed class TokenUsageAccumulator
{
    private TokenUsageTotals _completed = new(0, 0, 0);
    private TokenUsageTotals _current = new(0, 0, 0);
    private object? _request;

    public TokenUsageTotals Total => _completed.Add(_current);

    public void Update(object request, int input, int output, int cached)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Requests are told apart by reference, not by value. A new request object closes out the
        // previous estimate by folding it into _completed.
        if (_request != request)
        {
            _completed = _completed.Add(_current);
            _request = request;
        }

        // The cached count is always a number here, so totals from the accumulator never turn
        // unknown.
        _current = new TokenUsageTotals(Math.Max(0, input), Math.Max(0, output), Math.Max(0, cached));
    }
}
