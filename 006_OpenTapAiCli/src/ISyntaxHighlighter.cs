/*
 * Pluggable highlighter contract: an availability flag, highlighting of code into lines keyed by
 * file path, and shutdown.
 */
using System.Collections.Generic;
using OpenTap;

namespace OpenTap.Ai.Cli;

public interface ISyntaxHighlighter : ITapPlugin
{
    bool IsAvailable { get; }

    IReadOnlyList<HlLine> Highlight(string code, string filePath);

    void Shutdown();
}
