/*
 * Escape sequences that toggle terminal bracketed paste mode and mark the start and end of pasted
 * text.
 */
using OpenTap;

namespace OpenTap.Ai.Cli.Tui;

internal static class BracketedPasteProtocol
{
    internal const string Enable = "\u001B[?2004h";
    internal const string Disable = "\u001B[?2004l";
    internal const string Start = "\u001B[200~";
    internal const string End = "\u001B[201~";
}
