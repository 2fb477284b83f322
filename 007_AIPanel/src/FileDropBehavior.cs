/*
 * Setting DropFilesCommand on an element turns on AllowDrop and hooks its preview drag-over and
 * drop events, and clearing it unhooks them. Drag-over offers a copy effect for file drags. Drop
 * hands the non-empty path array to whatever command the element holds at that moment.
 */
using System.Windows;
using System.Windows.Input;

namespace AIPanel
{
    // Lets an element accept dropped explorer files. The dropped paths are passed to the bound command,
    // which decides how to insert them.
    public static class FileDropBehavior
    {
        public static readonly DependencyProperty DropFilesCommandProperty =
            DependencyProperty.RegisterAttached(
                "DropFilesCommand",
                typeof(ICommand),
                typeof(FileDropBehavior),
                new PropertyMetadata(null, OnDropFilesCommandChanged));

        public static ICommand GetDropFilesCommand(DependencyObject obj) => (ICommand)obj.GetValue(DropFilesCommandProperty);
        public static void SetDropFilesCommand(DependencyObject obj, ICommand value) => obj.SetValue(DropFilesCommandProperty, value);

        static void OnDropFilesCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element)
                return;

            // Only null-to-command and command-to-null changes touch the handlers. Swapping one
            // command for another keeps the existing subscription, since the drop handler reads
            // the current command each time. Clearing the command leaves AllowDrop true.
            if (e.OldValue == null && e.NewValue != null)
            {
                element.AllowDrop = true;
                element.PreviewDragOver += OnPreviewDragOver;
                element.PreviewDrop += OnPreviewDrop;
            }
            else if (e.OldValue != null && e.NewValue == null)
            {
                element.PreviewDragOver -= OnPreviewDragOver;
                element.PreviewDrop -= OnPreviewDrop;
            }
        }

        static void OnPreviewDragOver(object sender, DragEventArgs e)
        {
            // Drags that carry no file data are left unhandled, so the element's own drag handling
            // sees them.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        static void OnPreviewDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            // A file drop is marked handled even when no command runs, so it never reaches the
            // element's own drop handling.
            e.Handled = true;

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
                return;

            var command = GetDropFilesCommand((DependencyObject)sender);
            if (command != null && command.CanExecute(paths))
                command.Execute(paths);
        }
    }
}
