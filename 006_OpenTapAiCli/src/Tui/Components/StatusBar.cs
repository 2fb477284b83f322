/*
 * Builds one dimmed status line. The left side shows a spinner glyph, the model name with optional
 * reasoning effort, context usage with cache counts, and session cost; the right side shows an
 * optional git branch and the shortened working directory. Update methods change fields under a
 * lock and then call Invalidate, which drops the cached line. Render rebuilds the line only when
 * the cache is empty or the width differs. BuildStatusLine copies all fields under the lock, then
 * drops detail step by step until both sides fit.
 */
using System;
using System.Globalization;
using OpenTap.Ai.Models;

namespace OpenTap.Ai.Cli.Tui.Components;

public class StatusBar : IComponent
{
    private const string Dim = "\x1b[2m";
    private const string Reset = "\x1b[0m";

    private string _modelDisplayName;
    private string? _reasoningEffort;
    private int _contextWindow;
    private readonly string _cwd;
    private string? _gitBranch;
    private int _inputTokens;
    private int _outputTokens;
    private int _cacheReadTokens;
    private int _cacheCreationTokens;
    private string? _spinnerFrame;

    /// <summary>
    /// _cached is valid only for _cachedWidth; -1 means no width is cached.
    /// </summary>
    private string[]? _cached;
    private SessionCost _cost = new();
    private int _cachedWidth = -1;
    private readonly object _lock = new();

    public StatusBar(string modelDisplayName, int contextWindow, string? cwd = null, string? gitBranch = null, string? reasoningEffort = null)
    {
        _modelDisplayName = modelDisplayName ?? "";
        _reasoningEffort = string.IsNullOrWhiteSpace(reasoningEffort) ? null : reasoningEffort;
        _contextWindow = contextWindow;
        // The working directory is read and shortened once here and never refreshed.
        _cwd = ShortenPath(cwd ?? Environment.CurrentDirectory);
        _gitBranch = gitBranch;
    }

    /// <summary>Current spinner glyph (e.g. an animation frame), null when idle.</summary>
    public string? SpinnerFrame
    {
        get { lock (_lock) return _spinnerFrame; }
        set
        {
            lock (_lock)
            {
                // Assigning the same frame returns early, so the cached line is not dropped.
                if (_spinnerFrame == value) return;
                _spinnerFrame = value;
            }
            Invalidate();
        }
    }

    public void UpdateTokens(int inputTokens, int outputTokens, int cacheReadTokens = 0, int cacheCreationTokens = 0)
    {
        lock (_lock)
        {
            _inputTokens = inputTokens;
            _outputTokens = outputTokens;
            _cacheReadTokens = cacheReadTokens;
            _cacheCreationTokens = cacheCreationTokens;
        }
        Invalidate();
    }

    public void UpdateCost(SessionCost? cost)
    {
        lock (_lock)
        {
            _cost = cost ?? new SessionCost();
        }
        Invalidate();
    }

    public void UpdateGitBranch(string? gitBranch)
    {
        lock (_lock)
        {
            if (_gitBranch == gitBranch)
                return;
            _gitBranch = gitBranch;
        }
        Invalidate();
    }

    public void UpdateModel(string modelDisplayName, int contextWindow, string? reasoningEffort = null)
    {
        lock (_lock)
        {
            _modelDisplayName = modelDisplayName ?? "";
            _reasoningEffort = string.IsNullOrWhiteSpace(reasoningEffort) ? null : reasoningEffort;
            _contextWindow = contextWindow;
            // Input and output counts reset on a model change, but cache counts and cost are left
            // as they were.
            _inputTokens = 0;
            _outputTokens = 0;
        }
        Invalidate();
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _cachedWidth = -1;
            _cached = null;
        }
    }

    public string[] Render(int width)
    {
        // Width is clamped to at least 10 columns.
        width = Math.Max(10, width);
        lock (_lock)
        {
            if (_cached != null && _cachedWidth == width)
                return _cached;
        }

        // The line is built outside the lock, so concurrent renders may each build it; the last
        // one stored stays in the cache.
        string line = BuildStatusLine(width);
        var result = new[] { line };
        lock (_lock)
        {
            _cached = result;
            _cachedWidth = width;
        }
        return result;
    }

    private string BuildStatusLine(int width)
    {
        string modelDisplayName, cwd;
        string? gitBranch;
        int contextWindow, inputTokens, outputTokens, cacheReadTokens, cacheCreationTokens;
        string spinnerFrame;
        SessionCost cost;
        lock (_lock)
        {
            modelDisplayName = _reasoningEffort is null ? _modelDisplayName : $"{_modelDisplayName} [{_reasoningEffort}]";
            gitBranch = _gitBranch;
            cwd = _cwd;
            contextWindow = _contextWindow;
            inputTokens = _inputTokens;
            outputTokens = _outputTokens;
            cacheReadTokens = _cacheReadTokens;
            cacheCreationTokens = _cacheCreationTokens;
            // An idle, empty spinner becomes a single space, so the text after it does not shift
            // when animation starts or stops.
            spinnerFrame = string.IsNullOrEmpty(_spinnerFrame) ? " " : _spinnerFrame!;
            cost = _cost;
        }

        // Context usage counts input plus output tokens; e.g. 30,000 + 2,000 of a 200,000 window
        // gives "16.0% (32k/200k)".
        int used = inputTokens + outputTokens;

        double usedPercDbl = contextWindow > 0 ? 100.0 * used / contextWindow : 0.0;
        string cacheLabel = cacheReadTokens > 0 || cacheCreationTokens > 0
            ? $"  cache: {FormatTokens(cacheReadTokens)} hit, {FormatTokens(cacheCreationTokens)} written"
            : "";
        string usedPercStr = usedPercDbl.ToString("0.0", CultureInfo.InvariantCulture);
        // A window of zero or less shows only a dash in place of the percentage and cache detail.
        string contextPerc = contextWindow > 0
            ? $"{usedPercStr}% ({FormatTokens(used)}/{FormatTokens(contextWindow)}){cacheLabel}"
            : "–";

        string rightSection = (gitBranch != null ? $"\uE725 {gitBranch}  " : "") + $"\uF07C {cwd} ";
        string costSection = FormatCost(cost);
        string leftFull = $" {spinnerFrame} \uEE9C {modelDisplayName}  \uEBE4 {contextPerc}{costSection}";
        string leftShort = $" {spinnerFrame} \uEE9C {modelDisplayName}  \uEBE4 {usedPercStr}%{costSection}";
        string leftModelOnly = $" {spinnerFrame} \uEE9C {modelDisplayName}";

        // Keep the model name intact; prefer dropping branch/cache detail over erasing the model.
        string ChooseLeft(string rs) =>
            Fits(leftFull, rs, width) ? leftFull :
            Fits(leftShort, rs, width) ? leftShort :
            leftModelOnly;

        // Degrades in order: the full, short, then model-only left side against the full right
        // side; then again without the branch; then with no right side at all.
        string leftBrightText = ChooseLeft(rightSection);

        if (!Fits(leftBrightText, rightSection, width) && gitBranch != null)
        {
            rightSection = $"\uF07C {cwd} ";
            leftBrightText = ChooseLeft(rightSection);
        }

        if (!Fits(leftBrightText, rightSection, width))
        {
            rightSection = "";
            leftBrightText = ChooseLeft(rightSection);
        }

        int leftBrightWidth = TextMeasure.VisibleWidth(leftBrightText);
        int rightWidth = TextMeasure.VisibleWidth(rightSection);

        // Padding goes negative only when even the model-only left text is wider than the line,
        // and then the left text is truncated.
        int paddingWidth = width - leftBrightWidth - rightWidth;

        string line;
        if (paddingWidth >= 0)
        {
            line = leftBrightText + new string(' ', paddingWidth) + rightSection;
        }
        else
        {
            // truncate at last resort
            line = TextMeasure.TruncateToWidth(leftBrightText, width, false, true);
        }

        // This final check keeps the line within the width whichever branch built it.
        if (TextMeasure.VisibleWidth(line) > width)
            line = TextMeasure.TruncateToWidth(line, width, true, true);

        return Dim + line + Reset;
    }

    private static bool Fits(string left, string right, int width)
        => TextMeasure.VisibleWidth(left) + TextMeasure.VisibleWidth(right) + 2 <= width;

    /// <summary>
    /// Abbreviates counts; e.g. 999 gives "999", 1,234 gives "1.2k" and 1,500,000 gives "1.5M".
    /// </summary>
    internal static string FormatTokens(int tokens)
    {
        if (tokens >= 1_000_000)
            return (tokens / 1_000_000.0).ToString("0.##", CultureInfo.InvariantCulture) + "M";
        if (tokens >= 1_000)
            return (tokens / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return tokens.ToString(CultureInfo.InvariantCulture);
    }

    internal static string FormatCost(SessionCost cost)
    {
        if (!cost.HasCost)
            return "";
        // Precision follows magnitude: 1 or more, or exactly zero, uses two decimals (2.5 gives
        // "2.50"); from 0.01 upward uses three (0.034 gives "0.034"); smaller uses four (0.0042
        // gives "0.0042").
        string format = cost.TotalUsd >= 1m || cost.TotalUsd == 0 ? "0.00" : cost.TotalUsd >= 0.01m ? "0.000" : "0.0000";
        string amount = cost.TotalUsd.ToString(format, CultureInfo.InvariantCulture);
        // "~" marks an estimated cost and "+" a partial one; e.g. "  ~$0.034+".
        return $"  {(cost.IsEstimated ? "~" : "")}${amount}{(cost.IsPartial ? "+" : "")}";
    }

    private static string ShortenPath(string path)
    {
        string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replaces the home directory prefix with "~"; e.g. home /home/u and path /home/u/src give
        // "~/src".
        if (!string.IsNullOrEmpty(home) && path.StartsWith(home))
            return "~" + path[home.Length..];
        return path;
    }
}
