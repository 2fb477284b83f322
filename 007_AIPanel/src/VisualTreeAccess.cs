using System;
using System.Windows;
using System.Windows.Threading;

namespace AIPanel
{
    /// <summary>
    /// Runs visual tree work on the WPF application's dispatcher thread, directly when already
    /// on it or when there is no application.
    /// </summary>
    internal static class VisualTreeAccess
    {
        /// <summary>
        /// Same text that SetVisualElementTool returns when no application is running.
        /// </summary>
        internal const string NoApplicationError = "Error: there is no running WPF application to inspect.";

        internal static T OnUi<T>(Func<T> action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            // When there is no application, or the caller is already on the UI thread, the action
            // runs inline; calling Invoke from that thread would be pointless.
            if (dispatcher is null || dispatcher.CheckAccess())
                return action();
            // Synchronous marshalling: the caller blocks until the UI thread has run the action.
            return dispatcher.Invoke(action, DispatcherPriority.Normal);
        }

        internal static bool NoApplication => Application.Current is null;
    }
}
