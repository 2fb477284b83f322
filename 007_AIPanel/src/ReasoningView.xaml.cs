/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace AIPanel;

public partial class ReasoningView : UserControl
{
    public ReasoningView()
    {
        InitializeComponent();
    }
}
