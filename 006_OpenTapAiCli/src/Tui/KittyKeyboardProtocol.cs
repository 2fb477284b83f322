/*
 * Kitty keyboard protocol sequences: push the disambiguate-escape-codes flag, and pop it to
 * restore the previous mode.
 */
namespace OpenTap.Ai.Cli.Tui;

internal static class KittyKeyboardProtocol
{
    internal const string PushDisambiguateEscapeCodes = "\u001B[>1u";
    internal const string Pop = "\u001B[<u";
}
