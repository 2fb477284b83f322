using System.Threading;
using System.Threading.Tasks;
using OpenTap;
using OpenTap.Ai;
using OpenTap.Ai.Models;

namespace AIPanel
{
    /// <summary>
    /// The agent's way of naming the chat. Shown in the panel's own chat list, so it is only
    /// registered as a context tool: in a headless or MCP session there is no chat to title,
    /// and the tool is declined rather than offered to a model that could not use it.
    /// </summary>
    [Display("set_chat_title", "SeF the title of this chat, shown in the panel's chat list. " +
                               "Call this first, before any other tool, on the first turn of a chat, " +
                               "and again if the subject of the conversation changes.")]
    public sealed class SetChatTitleTool : ITextTool
    {
        /// <summary>A concise 3-8 word title. No quotes, trailing punctuation or markdown.</summary>
        [Display("title", "A concise 3-8 word title. No quotes, trailing punctuation or markdown.")]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// No permission is asked, since naming the chat changes nothing outside the panel.
        /// </summary>
        public ToolPermissionLevel PermissionLevel => ToolPermissionLevel.None;

        /// <summary>
        /// Offered only in a panel session, so headless and MCP sessions never see it.
        /// </summary>
        public bool IsAvailable(IterationContext context) => ContextHelper.IsPanelSession(context);

        /// <summary>No session signal: chat titling always applies, whatever the loop is called.</summary>
        public bool AdvertiseAlways => true;

        public Task<string> ExecuteAsync(ToolCallContext context, CancellationToken ct)
        {
            // The host's reply to SetChatTitle is handed back to the model as the tool's result,
            // unchanged.
            var host = ContextHelper.GetEditorHost(context);
            return Task.FromResult(host.SetChatTitle(Title));
        }
    }
}
