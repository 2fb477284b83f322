using System;
using System.Windows;
using System.Windows.Input;

namespace AIPanel
{
    /// <summary>
    /// Offers paste keystrokes to the bound handler before the text box handles them.
    /// </summary>
    public static class ImagePasteBehavior
    {
        // Clipboard wiring for a text box. The chat input uses it for image paste.
        public static readonly DependencyProperty PasteImageHandlerProperty =
            DependencyProperty.RegisterAttached(
                "PasteImageHandler",
                typeof(Func<bool>),
                typeof(ImagePasteBehavior),
                new PropertyMetadata(null, OnPasteImageHandlerChanged));

        public static Func<bool> GetPasteImageHandler(DependencyObject obj) => (Func<bool>)obj.GetValue(PasteImageHandlerProperty);
        public static void SetPasteImageHandler(DependencyObject obj, Func<bool> value) => obj.SetValue(PasteImageHandlerProperty, value);

        static void OnPasteImageHandlerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;

            // Hooks only when going from no handler to a handler. The handler is read on every
            // keystroke, so swapping handlers needs no rehook.
            if (e.OldValue == null && e.NewValue != null)
                element.PreviewKeyDown += OnPreviewKeyDown;
            else if (e.OldValue != null && e.NewValue == null)
                element.PreviewKeyDown -= OnPreviewKeyDown;
        }

        static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V and Shift+Insert. Extra modifiers still match, e.g. Ctrl+Shift+V. Paste from
            // a menu or a command does not pass through here.
            bool paste =
                (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) ||
                (e.Key == Key.Insert && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);

            if (!paste)
                return;

            var handler = GetPasteImageHandler((DependencyObject)sender);
            // With no handler bound, the key goes on to the box's normal paste.
            if (handler == null)
                return;

            // The handler returns true when it consumed the paste (an image landed as an attachment);
            // false falls through to the box's normal paste-text behavior.
            if (handler.Invoke())
                e.Handled = true;
        }
    }
}
