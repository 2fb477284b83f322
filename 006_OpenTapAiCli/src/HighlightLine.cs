namespace OpenTap.Ai.Cli;

/// <summary>
/// One styled run of a highlighted line.
///
/// <see cref="Fg"/> is a 24-bit <c>RRGGBB</c> color; <c>null</c> means "no override / inherit the
/// surrounding color", so that 0 (#000) stays distinguishable.
/// </summary>
public readonly record struct HlRun(string Text, int? Fg,
    bool Bold, bool Italic, bool Underline);

/// <summary>
/// A syntax-highlighted line: the line decomposed into <see cref="Runs"/>.
///
/// <see cref="PlainText"/> is the line's text without styling, the concatenation of its runs.
/// </summary>
public sealed record HlLine(IReadOnlyList<HlRun> Runs)
{
    /// <summary>
    /// This is rebuilt on every read by joining the runs' texts in order. Empty runs add nothing.
    /// </summary>
    public string PlainText => string.Concat(Runs.Select(r => r.Text));
}
