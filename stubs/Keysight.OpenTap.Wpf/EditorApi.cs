// Compile-only stand-in for the desktop editor's panel API (dock panels, editor host, dialogs) that 007_AIPanel calls.
using System.Windows;
using System.Windows.Threading;
using OpenTap;

namespace Keysight.OpenTap.Wpf
{
    public interface ITapDockContext
    {
        TestPlan Plan { get; set; }
        TapThread Run();
    }

    public interface ITapDockContext2 : ITapDockContext
    {
        IEnumerable<object> SelectedItems { get; set; }
    }

    public interface ITapDockContextMap
    {
        bool TryGet<T>(out T value);
    }

    public interface ITapDockPanel
    {
        FrameworkElement CreateElement(ITapDockContext context);
        double? DesiredWidth { get; }
        double? DesiredHeight { get; }
    }

    public interface IGettingStartedPanel { }

    public interface IOnSettingsClosed
    {
        void SettingsClosed(SettingsClosedArgs args);
    }

    public class SettingsClosedArgs : EventArgs
    {
        public bool SettingsChanged { get; set; }
        public bool SettingsReverted { get; set; }
        public string SettingsGroup { get; set; }
    }

    public interface IEditorHost
    {
        event EventHandler<EditorRestartingEventArgs> Restarting;
        event EventHandler RestartCancelled;
        bool SaveTestPlan(string path);
        bool LoadTestPlan(string path);
    }

    public class EditorRestartingEventArgs : EventArgs
    {
        /// <summary>Holds the restart until the task completes.</summary>
        public void Defer(Task task) { }
    }

    public class PanelStatus
    {
        public bool IsVisible { get; set; }
    }

    public static class TapPanel
    {
        /// <summary>
        /// In this stub GetStatus always gives null and Focus does nothing, so no panel is ever
        /// reported or focused.
        /// </summary>
        public static PanelStatus GetStatus(ITypeData panelType) => null;
        public static void Focus(ITypeData panelType) { }
    }

    public static class GuiHelpers
    {
        public static T GuiInvokeResult<T>(Func<T> func)
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? func() : dispatcher.Invoke(func);
        }

        public static void GuiInvoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action, priority);
        }
    }

    public static class QuickDialog
    {
        public enum DialogOption { Option1, Option2, Option3 }

        /// <summary>Asks with up to three buttons (null ones are left out); closing the dialog answers the last one.</summary>
        public static DialogOption Show(string title, string message, string option1, string option2, string option3, bool modal)
        {
            // This stub ignores the three option labels and the modal flag. WPF's MessageBox shows
            // its own OK/Cancel or Yes/No/Cancel captions, chosen only by whether option2 is null,
            // and Cancel or closing maps to Option3.
            var buttons = option2 == null ? MessageBoxButton.OKCancel : MessageBoxButton.YesNoCancel;
            return MessageBox.Show(message, title, buttons) switch
            {
                MessageBoxResult.OK or MessageBoxResult.Yes => DialogOption.Option1,
                MessageBoxResult.No => DialogOption.Option2,
                _ => DialogOption.Option3,
            };
        }
    }
}

namespace Keysight.OpenTap.Gui
{
    using Keysight.OpenTap.Wpf;

    /// <summary>The editor's main context: the open plan and the editor's services.</summary>
    public abstract class GuiContext : ITapDockContext, ITapDockContextMap
    {
        public abstract TestPlan Plan { get; set; }
        public abstract TapThread Run();
        public abstract bool TryGet<T>(out T value);
    }

    public interface IPromotedMenuItem
    {
        UIElement Control { get; }
    }

    public interface IInitializedMenuItem
    {
        void Initialize(GuiContext context);
    }
}
