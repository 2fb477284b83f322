using System.Runtime.CompilerServices;

namespace AIPanel
{
    /// <summary>
    /// A single piece of an assistant message in the chat transcript. A message is rendered as an
    /// ordered sequence of parts so that text, reasoning and tool calls interleave the way the
    /// model produced them.
    /// </summary>
    public abstract class MessagePart
    {
    }
}
