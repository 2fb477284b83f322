using System.Windows;
using System.Windows.Controls;

namespace AIPanel
{
    /// <summary>
    /// Text label followed by an animated ellipsis.
    /// </summary>
    public partial class AnimatedEllipsisText : UserControl
    {
        public AnimatedEllipsisText()
        {
            InitializeComponent();
        }

        // Texto que aparece delante das reticencias
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Defaults to empty, so the getter does not return null unless null is set.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string),
                typeof(AnimatedEllipsisText), new PropertyMetadata(string.Empty));
    }
}
