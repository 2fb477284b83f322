/*
 * Holds copy text for one inline code element, never null.
 */
namespace AIPanel
{
    internal sealed class InlineCodeCopyPayload
    {
        public InlineCodeCopyPayload(string text)
        {
            Text = text ?? string.Empty;
        }

        public string Text { get; }
    }
}
