using System.Windows.Controls;
using Keysight.OpenTap.Wpf;

namespace AIPanel
{
    /// <summary>
    /// UserControl code-behind for the AI Chat panel.
    /// </summary>
    public partial class ChatPanelView : UserControl
    {
        /// <summary>
        /// Without a dock context the shared view model is fetched with null.
        /// </summary>
        public ChatPanelView() : this(null)
        {
        }

        public ChatPanelView(ITapDockContext context)
        {
            InitializeComponent();
            // Views share one view model per context, so reopening the panel keeps the chat.
            DataContext = ChatPanelViewModel.GetShared(context);
        }
    }
}
