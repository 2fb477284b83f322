using System.Windows.Controls;

namespace AIPanel;

/// <summary>
/// Read-only WPF control that visualises a tool call.
/// </summary>
public partial class ToolCallView : UserControl
{
    /// <summary>
    /// Builds the visual tree defined in the XAML.
    /// </summary>
    public ToolCallView()
    {
        InitializeComponent();
    }
}
